Write-Output "install_prerequisites.ps1 (stand-in): prerequisites installed in $PSScriptRoot"
