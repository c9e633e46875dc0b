# Stand-in for the BIOS query of BYOM mode (called by BYOMService): prints True or False.
. "$PSScriptRoot/BiosState.ps1"
[bool]$state.BYOM
