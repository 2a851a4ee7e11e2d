# Stand-in for the Windows host: the System Restore cmdlets of Windows PowerShell, over the
# registry and restorepoints/ of the stand-in machine in $env:STUB_MACHINE. A restore point is the
# file restorepoints/<sequence number>: its description, its creation time (DMTF) and its type.

$SystemRestoreKey = Join-Path $env:STUB_MACHINE 'registry/HKEY_LOCAL_MACHINE/SOFTWARE/Microsoft/Windows NT/CurrentVersion/SystemRestore'
$RestorePoints = Join-Path $env:STUB_MACHINE 'restorepoints'

function Get-DwordValue([string] $Name, [int] $Default)
{
    $file = Join-Path $SystemRestoreKey $Name
    if (-not (Test-Path -LiteralPath $file)) { return $Default }
    [Convert]::ToInt32(((Get-Content -LiteralPath $file -Raw).Trim() -replace '^dword:', ''), 16)
}

function ConvertFrom-Dmtf([string] $Time)
{
    $local = [datetime]::ParseExact($Time.Substring(0, 21), 'yyyyMMddHHmmss.ffffff', [cultureinfo]::InvariantCulture)
    [DateTimeOffset]::new($local, [TimeSpan]::FromMinutes([int]$Time.Substring(21))).LocalDateTime
}

function Enable-ComputerRestore
{
    param([Parameter(Mandatory, Position = 0)] [string[]] $Drive)
    New-Item -ItemType Directory -Force -Path $SystemRestoreKey | Out-Null
    Set-Content -LiteralPath (Join-Path $SystemRestoreKey 'RPSessionInterval') -Value 'dword:00000001'
}

function Get-ComputerRestorePoint
{
    if (-not (Test-Path -LiteralPath $RestorePoints)) { return }
    Get-ChildItem -LiteralPath $RestorePoints -File | ForEach-Object {
        $description, $creationTime, $type = Get-Content -LiteralPath $_.FullName
        [pscustomobject]@{ Description = $description; CreationTime = $creationTime; RestorePointType = $type; SequenceNumber = [uint32]$_.Name }
    } | Sort-Object SequenceNumber
}

# While a point is younger than SystemRestorePointCreationFrequency minutes (1440 when the value
# is absent), no new one is made, as on Windows.
function Checkpoint-Computer
{
    param([Parameter(Mandatory, Position = 0)] [string] $Description, [string] $RestorePointType = 'APPLICATION_INSTALL')
    if ((Get-DwordValue 'RPSessionInterval' 0) -ne 1)
    {
        Write-Error 'System Restore is turned off on this machine.'
        return
    }
    $points = @(Get-ComputerRestorePoint)
    $frequency = Get-DwordValue 'SystemRestorePointCreationFrequency' 1440
    if ($points -and ((Get-Date) - (ConvertFrom-Dmtf $points[-1].CreationTime)).TotalMinutes -lt $frequency)
    {
        Write-Warning "A new system restore point cannot be created because one has already been created within the past $frequency minutes."
        return
    }
    $sequence = if ($points) { $points[-1].SequenceNumber + 1 } else { 1 }
    $now = Get-Date
    $creationTime = $now.ToString('yyyyMMddHHmmss.ffffff') + ('{0:+000;-000}' -f [int][TimeZoneInfo]::Local.GetUtcOffset($now).TotalMinutes)
    New-Item -ItemType Directory -Force -Path $RestorePoints | Out-Null
    Set-Content -LiteralPath (Join-Path $RestorePoints $sequence) -Value $Description, $creationTime, $RestorePointType
}

# Windows restarts into the restored state; here the restore is recorded in the file restored.
function Restore-Computer
{
    param([Parameter(Mandatory, Position = 0)] [uint32] $RestorePoint)
    if (-not (Test-Path -LiteralPath (Join-Path $RestorePoints $RestorePoint)))
    {
        Write-Error "The restore point $RestorePoint does not exist."
        return
    }
    Set-Content -LiteralPath (Join-Path $env:STUB_MACHINE 'restored') -Value $RestorePoint
}

Export-ModuleMember -Function Enable-ComputerRestore, Get-ComputerRestorePoint, Checkpoint-Computer, Restore-Computer
