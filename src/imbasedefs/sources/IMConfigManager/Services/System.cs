/*
 * Helper routines for the tool's system tasks: starting an external program only when no process
 * of that name is running, granting the Everyone group Modify rights on a file or directory, and
 * restarting Windows. The access-right helpers first pass the object's security settings through
 * CanonicalizeDacl, which puts an out-of-order DACL into deny, allow, inherited order; they then
 * add the rule and write the settings back. Reboot goes through DoExitWin, which enables the
 * shutdown privilege on the process token with the Win32 declarations at the top and then calls
 * ExitWindowsEx. The public helpers catch exceptions, log them and report false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using torneTec.SessionManagerGUI.Logging;

namespace torneTec.SessionManagerGUI.IMConfigManager
{
    /// <summary>
    /// The class with static helper functions.
    /// </summary>
    internal static class SystemService
    {
        /// <summary>
        /// Returns a pseudo-handle for the current process, which DoExitWin uses to open the
        /// process token.
        /// </summary>
        [DllImport("kernel32.dll", ExactSpelling = true)]
        internal static extern IntPtr GetCurrentProcess();

        /// <summary>
        /// Opens the process token with the given access mask; DoExitWin passes adjust-privileges
        /// and query rights.
        /// </summary>
        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern bool OpenProcessToken(IntPtr h, int acc, ref IntPtr phtok);

        /// <summary>
        /// Looks up the locally unique identifier for a privilege name such as SE_SHUTDOWN_NAME; a
        /// null host means the local system.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool LookupPrivilegeValue(string host, string name,
            ref long pluid);

        /// <summary>
        /// Matches the Win32 TOKEN_PRIVILEGES layout with a single entry: a count, one 64-bit LUID
        /// and its attribute flags. Pack = 1 keeps the three fields back to back, 16 bytes in all.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct TokPriv1Luid
        {
            public int Count;
            public long Luid;
            public int Attr;
        }

        /// <summary>
        /// This attribute flag turns the privilege on when passed to AdjustTokenPrivileges.
        /// </summary>
        internal static int SE_PRIVILEGE_ENABLED = 0x00000002;
        /// <summary>
        /// DoExitWin ORs the two token rights, 0x08 | 0x20 = 0x28, so the token can be both queried
        /// and adjusted.
        /// </summary>
        internal static int TOKEN_QUERY = 0x00000008;
        internal static int TOKEN_ADJUST_PRIVILEGES = 0x00000020;
        /// <summary>
        /// ExitWindowsEx needs this privilege before it will shut down or restart the system.
        /// </summary>
        internal static string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";

        /// <summary>
        /// With disall false, the entries in newst are applied; the null previous-state pointer and
        /// length 0 mean the old settings are not returned.
        /// </summary>
        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern bool AdjustTokenPrivileges(IntPtr htok,
            bool disall,
            ref TokPriv1Luid newst,
            int len,
            IntPtr prev,
            IntPtr relen);

        /// <summary>
        /// Action flags for ExitWindowsEx; of these, only EWX_REBOOT is passed, by Reboot.
        /// </summary>
        internal static int EWX_LOGOFF = 0x00000000;
        internal static int EWX_SHUTDOWN = 0x00000001;
        internal static int EWX_REBOOT = 0x00000002;
        internal static int EWX_FORCE = 0x00000004;
        internal static int EWX_POWEROFF = 0x00000008;
        internal static int EWX_FORCEIFHUNG = 0x00000010;

        /// <summary>
        /// flg selects the exit action, and rea is the reason code, which is passed as 0 here.
        /// </summary>
        [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern bool ExitWindowsEx(int flg, int rea);

        /// <summary>
        /// Starts an external process unless a process with that name is already running.
        /// </summary>
        /// <param name="nameOfFile">The executable file name.</param>
        /// <param name="arguments">The command line arguments.</param>
        /// <param name="workingDir">The working directory to execute in.</param>
        /// <returns>'true' if successful, else 'false'.</returns>
        internal static bool StartExternalProcess(string nameOfFile, string arguments, string workingDir)
        {
            // Stays false when a process with this name is already running, and also when starting
            // throws.
            bool success = false;
            try
            {
                // Any process on the local computer with this name blocks the start.
                if (Process.GetProcessesByName(nameOfFile).Length == 0)
                {
                    var myProcess = new Process();
                    myProcess.StartInfo.FileName = nameOfFile;
                    myProcess.StartInfo.Arguments = arguments;

                    // A null, empty or blank directory leaves WorkingDirectory unset, so the
                    // Process default applies.
                    if (!string.IsNullOrWhiteSpace(workingDir))
                    {
                        myProcess.StartInfo.WorkingDirectory = workingDir;
                    }

                    // Start returns false when no new process was started, for example when an
                    // existing one was reused; exceptions such as a missing file go to the catch
                    // below.
                    success = myProcess.Start();
                }
            }
            catch (Exception exc)
            {
                TraceLogger.LogExceptionAsError("Launching '" + nameOfFile + "' failed. Possibly the file does not exist at the specified location.", exc);
            }
            return success;
        }

        /// <summary>
        /// Starts an external process unless a process with that name is already running.
        /// </summary>
        /// <param name="nameOfFile">The executable file name.</param>
        /// <param name="arguments">The command line arguments.</param>
        /// <returns>'true' if successful, else 'false'.</returns>
        internal static bool StartExternalProcess(string nameOfFile, string arguments)
        {
            // Same as the overload above but with no working directory, so the started process
            // uses the default one.
            bool success = false;
            try
            {
                if (Process.GetProcessesByName(nameOfFile).Length == 0)
                {
                    var myProcess = new Process
                    {
                        StartInfo =
                        {
                            FileName = nameOfFile,
                            Arguments = arguments,
                        }
                    };
                    success = myProcess.Start();
                }
            }
            catch (Exception exc)
            {
                TraceLogger.LogExceptionAsError("Launching '" + nameOfFile + "' failed. Possibly the file does not exist at the specified location.", exc);
            }
            return success;
        }

        /// <summary>
        /// Adds Modify rights for everyone to the file access control settings
        /// </summary>
        /// <param name="fi">The FileInfo object to modify</param>
        /// <returns>'true' if successful, else 'false'.</returns>
        internal static bool AddModifyRightForEveryone(FileInfo fi)
        {
            bool ret = false;
            try
            {
                System.Security.AccessControl.FileSecurity fs = fi.GetAccessControl();
                // Canonicalizing comes first because .NET refuses to change a DACL that is out of
                // canonical order and throws instead.
                CanonicalizeDacl(fs);

                // The world SID is turned into the account name used on this machine, which
                // depends on the system language, for example 'Everyone' on an English system.
                var translatedTrustee = new SecurityIdentifier(WellKnownSidType.WorldSid, null).Translate(typeof(NTAccount));
                string trusteeString = ((NTAccount)translatedTrustee).ToString();
                // Modify allows reading, writing, executing and deleting, but not changing
                // permissions or ownership.
                FileSystemAccessRule fsAccessRule = new FileSystemAccessRule(
                    trusteeString,
                    FileSystemRights.Modify,
                    AccessControlType.Allow);
                fs.AddAccessRule(fsAccessRule);
                // Nothing changes on disk until SetAccessControl writes the edited settings back;
                // if it throws, ret stays false.
                fi.SetAccessControl(fs);
                ret = true;
            }
            catch (Exception e)
            {
                TraceLogger.LogExceptionAsError(
                    string.Format("Failed to modify file access rights to everyone: '{0}'", fi.FullName),
                    e);
            }
            return ret;
        }

        /// <summary>
        /// Adds Modify rights for everyone to the directory access control settings
        /// </summary>
        /// <param name="di">The DirectoryInfo object to modify</param>
        /// <returns>'true' if successful, else 'false'.</returns>
        internal static bool AddModifyRightForEveryone(DirectoryInfo di)
        {
            bool ret = false;
            try
            {
                System.Security.AccessControl.DirectorySecurity ds = di.GetAccessControl();
                CanonicalizeDacl(ds);

                var translatedTrustee = new SecurityIdentifier(WellKnownSidType.WorldSid, null).Translate(typeof(NTAccount));
                string trusteeString = ((NTAccount)translatedTrustee).ToString();
                // This constructor sets no inheritance flags, so the rule covers only the
                // directory itself and not the files or subfolders inside it.
                FileSystemAccessRule fsAccessRule = new FileSystemAccessRule(
                    trusteeString,
                    FileSystemRights.Modify,
                    AccessControlType.Allow);
                ds.AddAccessRule(fsAccessRule);
                di.SetAccessControl(ds);
                ret = true;
            }
            catch (Exception e)
            {
                TraceLogger.LogExceptionAsError(
                    string.Format("Failed to modify directory access rights to everyone: '{0}'", di.FullName),
                    e);
            }
            return ret;
        }

        /// <summary>
        /// Helper function to canonicalize the order of ACEs in object_security's DACL by
        /// explicit deny ACEs first, followed by the explicit allow ACEs and finally by the
        /// inherited ACEs in their original order
        /// </summary>
        /// <param name="objectSecurity">NativeObjectSecurity object to canonicalize</param>
        private static void CanonicalizeDacl(NativeObjectSecurity objectSecurity)
        {
            // Both callers pass the result of GetAccessControl; a null argument is rejected with
            // ArgumentNullException.
            if (objectSecurity == null)
            {
                throw new ArgumentNullException("objectSecurity");
            }

            // A DACL that is already in canonical order is never rewritten.
            if (objectSecurity.AreAccessRulesCanonical)
            {
                return;
            }

            // Get the DACL and create a new DACL
            RawSecurityDescriptor rawSD = new RawSecurityDescriptor(objectSecurity.GetSecurityDescriptorSddlForm(AccessControlSections.Access));
            // One list per group. ACEs keep their enumeration order within each group, so two
            // explicit allow ACEs stay in their original relative order.
            List<CommonAce> descExplicitDenyAces = new List<CommonAce>();
            List<CommonAce> descExplicitDenyObjAces = new List<CommonAce>();
            List<CommonAce> descInheritedAces = new List<CommonAce>();
            List<CommonAce> descExplicitAllowAces = new List<CommonAce>();
            List<CommonAce> descExplicitAllowObjAces = new List<CommonAce>();
            AceEnumerator aceEnum = rawSD.DiscretionaryAcl.GetEnumerator();
            while (aceEnum.MoveNext())
            {
                CommonAce ace = (CommonAce)aceEnum.Current;
                // Inherited ACEs are sorted out before their type is checked, so an inherited deny
                // ACE ends up among the inherited ACEs at the end, not among the explicit denies.
                if (ace.AceFlags.HasFlag(AceFlags.Inherited))
                {
                    descInheritedAces.Add(ace);
                    continue;
                }

                switch (ace.AceType)
                {
                    case AceType.AccessAllowed:
                        descExplicitAllowAces.Add(ace);
                        break;
                    case AceType.AccessDenied:
                        descExplicitDenyAces.Add(ace);
                        break;
                    case AceType.AccessAllowedObject:
                        descExplicitAllowObjAces.Add(ace);
                        break;
                    case AceType.AccessDeniedObject:
                        descExplicitDenyObjAces.Add(ace);
                        break;
                    // An explicit ACE of any other type is dropped from the lists, which makes the
                    // count check below fail and leaves the DACL as it was.
                    default:
                        // Ignore other ACE types as they are not applicable to files or directories
                        continue;
                }
            }

            // aceIndex counts the inserted ACEs. Inserting at the next index each time appends, so
            // the lists are joined in the order below.
            int aceIndex = 0;
            // Canonicalized order of ACEs should be:
            // => Explicit deny
            // => Explicit allow
            // => Inherited
            RawAcl newDacl = new RawAcl(rawSD.DiscretionaryAcl.Revision, rawSD.DiscretionaryAcl.Count);
            // Example: a DACL of [inherited allow A, explicit allow B, explicit deny C] becomes
            // [C, B, A]; three ACEs go in and three come out, so the new DACL is written back.
            descExplicitDenyAces.ForEach(x => { newDacl.InsertAce(aceIndex++, x); });
            descExplicitDenyObjAces.ForEach(x => { newDacl.InsertAce(aceIndex++, x); });
            descExplicitAllowAces.ForEach(x => { newDacl.InsertAce(aceIndex++, x); });
            descExplicitAllowObjAces.ForEach(x => { newDacl.InsertAce(aceIndex++, x); });
            descInheritedAces.ForEach(x => { newDacl.InsertAce(aceIndex++, x); });
            // If any ACE was skipped, the counts differ; for example, 4 ACEs with one of another
            // type give aceIndex 3, and the method returns without changing objectSecurity.
            if (aceIndex != rawSD.DiscretionaryAcl.Count)
            {
                return;
            }

            // Set back the DACL
            rawSD.DiscretionaryAcl = newDacl;
            // Only the Access section of the in-memory security object is replaced; the caller
            // must still call SetAccessControl for the file or directory to change.
            objectSecurity.SetSecurityDescriptorSddlForm(rawSD.GetSddlForm(AccessControlSections.Access), AccessControlSections.Access);
        }

        /// <summary>
        /// Performs a system reboot.
        /// </summary>
        /// <returns>'true' if successful, else 'false'.</returns>
        internal static bool Reboot()
        {
            // Returns false only when DoExitWin throws; true means the exit request was made.
            try
            {
                DoExitWin(EWX_REBOOT);
                return true;
            }
            catch (Exception e)
            {
                TraceLogger.LogExceptionAsError(
                    "Internal: rebooting the system failed.",
                    e);
                return false;
            }
        }

        /// <summary>
        /// ExitWindowsEx needs the shutdown privilege enabled on this process's token, so the steps
        /// run in a fixed order: open the token, look up the privilege LUID, enable it, then
        /// request the exit.
        /// </summary>
        private static void DoExitWin(int flg)
        {
            IntPtr hproc = GetCurrentProcess();
            IntPtr htok = IntPtr.Zero;
            OpenProcessToken(hproc, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, ref htok);
            TokPriv1Luid tp;
            tp.Count = 1;
            tp.Luid = 0L;
            tp.Attr = SE_PRIVILEGE_ENABLED;
            // Writes the LUID straight into the struct field, which is then passed by ref to
            // AdjustTokenPrivileges with Count 1.
            LookupPrivilegeValue(null, SE_SHUTDOWN_NAME, ref tp.Luid);
            AdjustTokenPrivileges(htok, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
            // When called from Reboot, flg is EWX_REBOOT (0x02) without EWX_FORCE, so applications
            // are not forced to close.
            ExitWindowsEx(flg, 0);
        }
    }
}
