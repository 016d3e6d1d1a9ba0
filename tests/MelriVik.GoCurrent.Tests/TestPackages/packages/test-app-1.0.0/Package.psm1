# Test package: writes its marker file into the instance directory, naming its version, the version
# it replaced and its Greeting argument.
function Invoke-Install($Context, $Linker)
{
    New-Item -ItemType Directory -Force -Path $Context.InstanceDirectory | Out-Null
    Set-Content -Path (Join-Path $Context.InstanceDirectory "$($Context.Id).txt") -Value "$($Context.Id) $($Context.Version) $($Context.Arguments.Greeting)"
    $Linker.WriteInfo("$($Context.Id) $($Context.Version) installed")
}

function Invoke-Update($Context, $Linker)
{
    Set-Content -Path (Join-Path $Context.InstanceDirectory "$($Context.Id).txt") -Value "$($Context.Id) $($Context.Version) from $($Context.PreviousVersion)"
    $Linker.WriteInfo("$($Context.Id) updated to $($Context.Version)")
}

function Invoke-Remove($Context, $Linker)
{
    Remove-Item -Path (Join-Path $Context.InstanceDirectory "$($Context.Id).txt")
    $Linker.WriteInfo("$($Context.Id) removed")
}
