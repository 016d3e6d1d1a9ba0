# Test package: writes its marker file into the instance directory.
function Invoke-Install($Context, $Linker)
{
    New-Item -ItemType Directory -Force -Path $Context.InstanceDirectory | Out-Null
    Set-Content -Path (Join-Path $Context.InstanceDirectory "$($Context.Id).txt") -Value "$($Context.Id) $($Context.Version)"
    $Linker.WriteInfo("$($Context.Id) $($Context.Version) installed")
}

function Invoke-Remove($Context, $Linker)
{
    Remove-Item -Path (Join-Path $Context.InstanceDirectory "$($Context.Id).txt")
    $Linker.WriteInfo("$($Context.Id) removed")
}
