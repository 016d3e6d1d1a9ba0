using System;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading.Tasks;


#pragma warning disable 108 // Disable "CS0108 '{derivedDto}.ToJson()' hides inherited member '{dtoBase}.ToJson()'. Use the new keyword if hiding was intended."
#pragma warning disable 114 // Disable "CS0114 '{derivedDto}.RaisePropertyChanged(String)' hides inherited member 'dtoBase.RaisePropertyChanged(String)'. To make the current member override that implementation, add the override keyword. Otherwise add the new keyword."
#pragma warning disable 472 // Disable "CS0472 The result of the expression is always 'false' since a value of type 'Int32' is never equal to 'null' of type 'Int32?'
#pragma warning disable 612 // Disable "CS0612 '...' is obsolete"
#pragma warning disable 1573 // Disable "CS1573 Parameter '...' has no matching param tag in the XML comment for ...
#pragma warning disable 1591 // Disable "CS1591 Missing XML comment for publicly visible type or member ..."
#pragma warning disable 8073 // Disable "CS8073 The result of the expression is always 'false' since a value of type 'T' is never equal to 'null' of type 'T?'"
 
namespace MelriVik.UpdateService.Common.Rest
{
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.7.1.0 (NJsonSchema v11.6.1.0 (Newtonsoft.Json v13.0.0.0))")]
    public enum TaskStatus
    {
        [System.Runtime.Serialization.EnumMember(Value = @"Created")]
        Created = 0,
        [System.Runtime.Serialization.EnumMember(Value = @"WaitingForActivation")]
        WaitingForActivation = 1,
        [System.Runtime.Serialization.EnumMember(Value = @"WaitingToRun")]
        WaitingToRun = 2,
        [System.Runtime.Serialization.EnumMember(Value = @"Running")]
        Running = 3,
        [System.Runtime.Serialization.EnumMember(Value = @"WaitingForChildrenToComplete")]
        WaitingForChildrenToComplete = 4,
        [System.Runtime.Serialization.EnumMember(Value = @"RanToCompletion")]
        RanToCompletion = 5,
        [System.Runtime.Serialization.EnumMember(Value = @"Canceled")]
        Canceled = 6,
        [System.Runtime.Serialization.EnumMember(Value = @"Faulted")]
        Faulted = 7,
    }
 
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.7.1.0 (NJsonSchema v11.6.1.0 (Newtonsoft.Json v13.0.0.0))")]
    public enum WidgetEnum
    {
    
        [System.Runtime.Serialization.EnumMember(Value = @"TextBox")]
        TextBox = 0,
        [System.Runtime.Serialization.EnumMember(Value = @"Password")]
        Password = 1,
        [System.Runtime.Serialization.EnumMember(Value = @"Numeric")]
        Numeric = 2,
        [System.Runtime.Serialization.EnumMember(Value = @"CheckBox")]
        CheckBox = 3,
        [System.Runtime.Serialization.EnumMember(Value = @"Database")]
        Database = 4,
        [System.Runtime.Serialization.EnumMember(Value = @"OpenFile")]
        OpenFile = 5,
        [System.Runtime.Serialization.EnumMember(Value = @"SaveFile")]
        SaveFile = 6,
        [System.Runtime.Serialization.EnumMember(Value = @"OpenFolder")]
        OpenFolder = 7,
        [System.Runtime.Serialization.EnumMember(Value = @"OpenDatabase")]
        OpenDatabase = 8,
        [System.Runtime.Serialization.EnumMember(Value = @"NewDatabase")]
        NewDatabase = 9,
        [System.Runtime.Serialization.EnumMember(Value = @"DropDown")]
        DropDown = 10,

    }
}

#pragma warning restore  108
#pragma warning restore  114
#pragma warning restore  472
#pragma warning restore  612
#pragma warning restore 1573
#pragma warning restore 1591
#pragma warning restore 8073
