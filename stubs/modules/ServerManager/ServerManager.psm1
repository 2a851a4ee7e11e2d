# Stand-in for the Windows host: the ServerManager cmdlets, over features/ of the stand-in machine
# in $env:STUB_MACHINE. The file features/<Name> holds the feature's install state: Available,
# Installed or Removed.

$Features = Join-Path $env:STUB_MACHINE 'features'

function Get-WindowsFeature
{
    param([Parameter(Mandatory, Position = 0)] [string] $Name)
    $file = Join-Path $Features $Name
    if (-not (Test-Path -LiteralPath $file)) { return }
    $state = (Get-Content -LiteralPath $file -Raw).Trim()
    [pscustomobject]@{ Name = $Name; InstallState = $state; Installed = $state -eq 'Installed' }
}

function Set-FeatureState([string] $Name, [string] $From, [string] $To)
{
    $feature = Get-WindowsFeature $Name
    if (-not $feature)
    {
        Write-Error "ArgumentNotValid: The role, role service, or feature name is not valid: '$Name'."
        return
    }
    $changed = $feature.InstallState -eq $From
    if ($changed) { Set-Content -LiteralPath (Join-Path $Features $Name) -Value $To }
    [pscustomobject]@{ Success = $true; RestartNeeded = 'No'; FeatureResult = $(if ($changed) { $Name }); ExitCode = $(if ($changed) { 'Success' } else { 'NoChangeNeeded' }) }
}

function Install-WindowsFeature
{
    param([Parameter(Mandatory, Position = 0)] [string] $Name)
    if ((Get-WindowsFeature $Name).InstallState -eq 'Removed')
    {
        Write-Error "The source files could not be found for the feature $Name."
        return
    }
    Set-FeatureState $Name 'Available' 'Installed'
}

function Uninstall-WindowsFeature
{
    param([Parameter(Mandatory, Position = 0)] [string] $Name)
    Set-FeatureState $Name 'Installed' 'Available'
}

Export-ModuleMember -Function Get-WindowsFeature, Install-WindowsFeature, Uninstall-WindowsFeature
