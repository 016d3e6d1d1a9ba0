@{
    RootModule = '../../MelriVik.UpdateService.Client.Cmdlets.dll'
    ModuleVersion = '1.0.0'
    GUID = '2353f58c-6c4e-4ca2-b24a-0ec1c43dca50'
    CmdletsToExport = '*'
}
