# Stand-in for the BIOS tool that turns BYOM mode on (called by BYOMService); state in BiosState.ps1.
. "$PSScriptRoot/BiosState.ps1"
Set-Byom $true
