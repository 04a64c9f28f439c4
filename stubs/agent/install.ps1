# Stand-in for the agent's own installer, which ships inside the hub's zip and can't be had here:
# it installs nothing and writes one line saying what it was given (that line lands in the setup log).
param([string]$HubUrl, [string]$DeviceName, [switch]$StartNow)
Write-Output "install.ps1 stand-in: HubUrl=$HubUrl DeviceName=$DeviceName StartNow=$StartNow"
