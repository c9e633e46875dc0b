# Stand-in for the BIOS query of supervisor password protection (called by BYOMService): prints True or False.
. "$PSScriptRoot/BiosState.ps1"
[bool]$state.SupervisorPassword
