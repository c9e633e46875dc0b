# Stand-in for the BIOS settings store that BYOMService's scripts read and write (dot-sourced by the
# stand-in scripts beside it). The "BIOS" is the JSON file $env:BIOS_STATE_FILE (default
# bios-state.json in the temp folder): {"BYOM": true|false, "SupervisorPassword": "..."}; no file
# means BYOM off and no password. A set supervisor password must match $env:BIOS_SUPERVISOR_PASSWORD.
$stateFile = if ($env:BIOS_STATE_FILE) { $env:BIOS_STATE_FILE } else { Join-Path ([IO.Path]::GetTempPath()) 'bios-state.json' }
$state = if (Test-Path -LiteralPath $stateFile) { Get-Content -Raw -LiteralPath $stateFile | ConvertFrom-Json }
         else { [pscustomobject]@{ BYOM = $false; SupervisorPassword = '' } }

function Set-Byom([bool]$on) {
    if ($state.SupervisorPassword -and $state.SupervisorPassword -ne $env:BIOS_SUPERVISOR_PASSWORD) {
        [Console]::Error.WriteLine('BIOS supervisor password required')
        exit 1
    }
    $state.BYOM = $on
    # Written beside the file and moved over it, so a reader never sees it half written.
    $state | ConvertTo-Json | Set-Content -LiteralPath "$stateFile.tmp"
    Move-Item -Force -LiteralPath "$stateFile.tmp" -Destination $stateFile
}
