# Stand-in for the Windows host: Get-WBBackupSet of Windows Server Backup, over the backup sets of
# the stand-in machine in $env:STUB_MACHINE, one line each in wsb/backups:
# version id|backup time (yyyy-MM-dd HH:mm:ss)|target drive.

function Get-WBBackupSet
{
    $file = Join-Path $env:STUB_MACHINE 'wsb/backups'
    if (-not (Test-Path -LiteralPath $file)) { return }
    Get-Content -LiteralPath $file | Where-Object { $_ } | ForEach-Object {
        $version, $time, $target = $_ -split '\|'
        [pscustomobject]@{
            VersionId = $version
            BackupTime = [datetime]::ParseExact($time, 'yyyy-MM-dd HH:mm:ss', [cultureinfo]::InvariantCulture)
            BackupTarget = [pscustomobject]@{ WBVolume = [pscustomobject]@{ MountPath = $target } }
        }
    }
}

Export-ModuleMember -Function Get-WBBackupSet
