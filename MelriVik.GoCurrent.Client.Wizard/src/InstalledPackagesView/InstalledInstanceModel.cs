/*
 * Holds one installed instance for the installed-packages view: its name, update strategy, install
 * and update date strings, and its packages. Only UpdateRequired is a WPF dependency property,
 * defaulting to None, so bindings see its changes; the other properties are plain and raise no
 * notification.
 */
using System.Collections.Generic;
using System.Windows;
using MelriVik.GoCurrent.Common.Enums;

namespace MelriVik.GoCurrent.Client.Wizard.InstalledPackagesView;

public class InstalledInstanceModel: DependencyObject
{
    public static readonly DependencyProperty UpdateRequiredProperty =
        DependencyProperty.Register("UpdateRequired", typeof(UpdateRequiredEnum), typeof(InstalledInstanceModel),
            new PropertyMetadata(UpdateRequiredEnum.None));
    
    public string InstanceName { get; set; }
    public UpdateStrategy UpdateStrategy { get; set; }
    public string DateInstalled { get; set; }
    public string DateUpdated { get; set; }
    public UpdateRequiredEnum UpdateRequired
    {
        get => (UpdateRequiredEnum)GetValue(UpdateRequiredProperty);
        set => SetValue(UpdateRequiredProperty, value);
    }
    public List<InstalledPackageModel> Packages { get; set; } = [];
}
