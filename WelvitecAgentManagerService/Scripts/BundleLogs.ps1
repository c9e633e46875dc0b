# Bundles log files into one zip: BundleLogs.ps1 <zip path> <file or folder>...
# Paths that do not exist are skipped. Fails when none exists.
param(
    [Parameter(Mandatory = $true, Position = 0)][string]$ZipPath,
    [Parameter(ValueFromRemainingArguments = $true)][string[]]$FilePaths
)
$ErrorActionPreference = 'Stop'
$existing = @($FilePaths | Where-Object { Test-Path -LiteralPath $_ })
Compress-Archive -LiteralPath $existing -DestinationPath $ZipPath -Force
