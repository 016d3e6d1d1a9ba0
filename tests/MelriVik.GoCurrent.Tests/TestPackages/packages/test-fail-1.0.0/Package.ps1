# Test package whose install fails; its rollback writes a marker naming the package that failed.
function Invoke-Install($Context)
{
    throw "test-fail cannot be installed"
}

function Invoke-Rollback($Context)
{
    New-Item -ItemType Directory -Force -Path $Context.InstanceDirectory | Out-Null
    Set-Content -Path (Join-Path $Context.InstanceDirectory "rollback.txt") -Value "$($Context.Command) after $($Context.PackageOnError)"
}
