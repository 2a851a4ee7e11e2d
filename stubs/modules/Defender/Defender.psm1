# Stand-in for the Windows host: Get-MpComputerStatus of Microsoft Defender, answering the
# antimalware version that the file defender of the stand-in machine in $env:STUB_MACHINE holds.

function Get-MpComputerStatus
{
    [pscustomobject]@{ AMProductVersion = (Get-Content -LiteralPath (Join-Path $env:STUB_MACHINE 'defender') -Raw).Trim() }
}

Export-ModuleMember -Function Get-MpComputerStatus
