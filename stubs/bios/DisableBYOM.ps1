# Stand-in for the BIOS tool that turns BYOM mode off (called by BYOMService); state in BiosState.ps1.
. "$PSScriptRoot/BiosState.ps1"
Set-Byom $false
