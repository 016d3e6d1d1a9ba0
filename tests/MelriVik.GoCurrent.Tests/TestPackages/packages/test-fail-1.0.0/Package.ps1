# Test package whose install fails.
function Invoke-Install($Context)
{
    throw "test-fail cannot be installed"
}
