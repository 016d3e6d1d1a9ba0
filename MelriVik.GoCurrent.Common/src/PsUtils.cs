/*
 * Manages PowerShell module folders listed in the machine-level PSModulePath, where a folder
 * counts as a module location when it has a Modules subfolder. InstallWizardPsModule checks the
 * process copy of the variable. If the wizard's Modules folder is not listed there, it strips
 * machine entries containing a pattern and then appends the folder. RemoveSelfPsModule takes out
 * the Modules folder beside this assembly. Writes to the Machine target persist for new processes
 * but leave the current process's copy unchanged.
 */
using MelriVik.Libraries.Logger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace MelriVik.GoCurrent.Common
{
  public class PsUtils
  {
    public static string GetSelfModule()
    {
      return GetModule(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
    }
    public static string GetModule(string path)
    {
      // Returns null when the folder is absent, and callers treat null or empty as having no
      // module.
      string pspath = Path.Combine(path, "Modules");
      if (Directory.Exists(pspath))
        return pspath;
      return null;
    }
    public static void InstallWizardPsModule(string wizardDir, string removePattern)
    {
      string modlocation = GetModule(wizardDir);
      if (string.IsNullOrEmpty(modlocation))
      {
        Log.Instance.Debug("No PS module with assembly.");
        return;
      }
      // Read from the process environment, which may lag behind machine values written by the
      // methods below.
      string[] paths = Environment.GetEnvironmentVariable("PSModulePath")?.Split(';');
      if (paths == null)
        return;
      // Only an exact entry, with or without a trailing backslash, counts as installed; a
      // different letter case counts as missing.
      if (paths.Contains(modlocation) || paths.Contains(modlocation + "\\"))
        return;
      // Removal runs before the add, so an earlier folder matching the pattern is replaced by the
      // new one.
      RemovePsModuleByPart(removePattern);
      InstallPsModule(modlocation);
    }
    public static void RemoveSelfPsModule()
    {
      string modlocation = GetSelfModule();
      if (string.IsNullOrEmpty(modlocation))
      {
        Log.Instance.Debug("No PS module with assembly.");
        return;
      }
      UninstallPsModule(modlocation);
    }
    public static void RemovePsModuleByPart(string part)
    {
      if (string.IsNullOrEmpty(part))
        return;
      // Matching is a case-insensitive substring test: pattern "wiz" removes both C:\Wiz1\Modules
      // and C:\tools\wizard.
      part = part.ToLower();
      string machinepath = Environment.GetEnvironmentVariable("PSModulePath", EnvironmentVariableTarget.Machine);
      // Exits early when no entry can match, leaving the variable untouched.
      if (!machinepath.ToLower().Contains(part))
        return;
      List<string> machpathlist = machinepath.Split(';').ToList();
      // Matches are gathered first and removed afterwards, because a List cannot change while
      // foreach walks it.
      List<string> toberemoved = new List<string>();
      foreach (string s in machpathlist)
      {
        if (s.ToLower().Contains(part))
          toberemoved.Add(s);
      }
      foreach (string tbr in toberemoved)
      {
        machpathlist.Remove(tbr);
      }
      Environment.SetEnvironmentVariable("PSModulePath", string.Join(";", machpathlist), EnvironmentVariableTarget.Machine);
    }
    public static bool InstallPsModule(string path)
    {
      string machinepath = Environment.GetEnvironmentVariable("PSModulePath", EnvironmentVariableTarget.Machine);
      if (machinepath == null)
        return false;
      List<string> machpathlist = machinepath.Split(';').ToList();

      // Any case-insensitive substring counts as already present: adding C:\x\Mod returns false
      // when C:\x\Modules is listed.
      if (machinepath.ToLower().Contains(path.ToLower()))
        return false;

      // Appended last, so existing entries keep their place ahead of it in the search order.
      machpathlist.Add(path);
      Environment.SetEnvironmentVariable("PSModulePath", string.Join(";", machpathlist), EnvironmentVariableTarget.Machine);
      return true;
    }

    public static bool UninstallPsModule(string path)
    {
      // Both spellings, with and without a trailing backslash, count as the module path.
      List<string> pathlist = new List<string> { path };
      if (path.EndsWith("\\"))
      {
        // For C:\x\Modules\ the list becomes that value plus C:\x\Modules.
        pathlist.Add(path.Substring(0, (path.Length - 1) ));
      }
      else
      {
        // For C:\x\Modules the list becomes C:\x\Modules\ followed by C:\x\Modules.
        pathlist.Insert(0, path + "\\");
      }
      string machinepath = Environment.GetEnvironmentVariable("PSModulePath", EnvironmentVariableTarget.Machine);
      if (machinepath == null)
        return false;

      // Whole entries only, so other folders that start with the same text stay.
      List<string> machpathlist = machinepath.Split(';').Where(s => !pathlist.Contains(s)).ToList();
      Environment.SetEnvironmentVariable("PSModulePath", string.Join(";", machpathlist), EnvironmentVariableTarget.Machine);
      // True means the variable was rewritten, not that a matching entry was found.
      return true;
    }
  }
}
