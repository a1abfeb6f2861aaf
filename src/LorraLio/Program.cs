/*
 * Resolves a user's account picture, converts it to PNG, shrinks it so neither side exceeds 32
 * pixels and saves both the PNG and a base64 data URI text file under the output directory. Main
 * checks directory access, parses options and picks a source by OS version: on 6.1 (Windows 7) a
 * cached bitmap under the profile's Local\Temp folder, otherwise registry paths under
 * AccountPicture, with a shared default picture as fallback. Each source goes through the same
 * chain: convertToPNG writes a temp working copy, resizePNGImage reads it to write the final PNG,
 * and PNGImage2DataURI encodes that PNG.
 */
using System;
using System.Security.Principal;
using System.Drawing;
using System.IO;
using System.DirectoryServices.AccountManagement;
using Microsoft.Win32;
using CommandLine;

namespace LorraLio
{
    class Program
    {
        private static Image.GetThumbnailImageAbort myCallback;

        static void Main(string[] args)
        {
            // Verify can access directory services (query domain)
            // https://msdn.microsoft.com/en-us/library/system.directoryservices.accountmanagement.userprincipal.current%28v=vs.110%29.aspx
            UserPrincipal user;
            try
            {
                // Throws when the directory service cannot be reached; any exception is printed
                // and the program exits before options are parsed.
                user = UserPrincipal.Current;
            }
            catch (System.Exception ex)
            {
                Console.Write(ex.ToString());
                return;
            }

            var options = new Options();
            // Returns false when a required option such as username or output directory is
            // missing.
            if (!Parser.Default.ParseArguments(args, options))
            {
                // CommandLineParser already prints usage info, so we need not do
                return;
            }

            // Check whether computer is domain-joined
            // https://msdn.microsoft.com/en-us/library/system.environment.userdomainname%28v=vs.110%29.aspx
            // A UserDomainName equal to MachineName is a local account
            string domainName = Environment.UserDomainName;
            string machineName = Environment.MachineName;

            Console.WriteLine("domain : {0}, Machine : {1}", domainName, machineName);

            String userSID = String.Empty;
            try
            {
                Console.WriteLine(user);
                // This is the well-known BUILTIN\Users group SID, not the current user's; its
                // string form is the first registry key tried on the non-6.1 path.
                SecurityIdentifier sec = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                userSID = sec.ToString();
                Console.WriteLine(userSID);
            }
            catch (System.Exception ex)
            {
                Console.Write(ex.ToString());
                return;
            }

            // File variables
            string workingDest = string.Format(@"{0}\{1}.png", Path.GetTempPath(), options.UserName);
            string finalDest = string.Format(@"{0}\{1}.png", options.OutputDirectory, options.UserName);
            string finalDestDataURI = string.Format(@"{0}\{1}.base64", options.OutputDirectory, options.UserName);

            if (Environment.OSVersion.Version.Major == 6 &&
                (Environment.OSVersion.Version.Minor == 1))
            {
                string avatarFile = "";
                string baseDir, loginName;

                try
                {
                    baseDir = Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)).FullName;

                    // Local account: the cached picture is named just after the username, e.g.
                    // Temp\name.bmp.
                    if (domainName.Equals(machineName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        avatarFile = string.Format(@"{0}\\Local\\Temp\\{1}.bmp", baseDir, options.UserName);
                    }
                    else
                    {
                        loginName = options.UserName;
                        // Domain accounts drop any UPN suffix, so "name@suffix" becomes "name" and
                        // the file is "{domain}+name.bmp".
                        int n = options.UserName.IndexOf('@');
                        if (n >= 0)
                        {
                            loginName = options.UserName.Substring(0, n);
                        }
                        avatarFile = string.Format(@"{0}\\Local\\Temp\\{1}+{2}.bmp", baseDir, domainName, loginName);
                    }
                }
                catch (System.Exception ex)
                {
                    Console.Write(ex.ToString());
                    return;
                }

                Console.WriteLine("avatarFile : {0}", avatarFile);
                // When the bitmap is absent nothing is written and the program simply ends.
                if (File.Exists(avatarFile))
                {
                    Console.WriteLine("File exist");
                    convertToPNG(avatarFile, workingDest);

                    Console.WriteLine("workingDest : {0}", workingDest);
                    // convertToPNG swallows its own errors, so the file's existence is the only
                    // sign it succeeded.
                    if (File.Exists(workingDest))
                    {
                        Console.WriteLine("File exist workingDest");
                        resizePNGImage(workingDest, finalDest, 32);

                        Console.WriteLine("finaldest : {0}", finalDest);
                        PNGImage2DataURI(finalDest, finalDestDataURI);
                    }
                }
            }
            else
            {
                // Remove any earlier working copy before writing a new one.
                File.Delete(workingDest);
                string avatarFile = string.Empty;

                // First try Registry: HKEY_LOCAL_MACHINE/SOFTWARE/Microsoft/Windows/CurrentVersion/AccountPicture/Users/{SID}/Image*
                RegistryKey key = Registry.LocalMachine.OpenSubKey(string.Format(@"SOFTWARE\Microsoft\Windows\CurrentVersion\AccountPicture\Users\{0}", userSID));
                if (key == null)
                {
                    // Try raw user SID
                    key = Registry.LocalMachine.OpenSubKey(string.Format(@"SOFTWARE\Microsoft\Windows\CurrentVersion\AccountPicture\Users\{0}", user.Sid));
                }

                if (key != null)
                {
                    string[] Image_val_names = key.GetValueNames();
                    // Each value is read as a file path; entries whose path is empty or missing
                    // are skipped, and the first one that produces a data URI file ends the loop.
                    foreach (string val_name in Image_val_names)
                    {
                        avatarFile = (String)key.GetValue(val_name);
                        if (!String.IsNullOrEmpty(avatarFile) && File.Exists(avatarFile))
                        {
                            convertToPNG(avatarFile, workingDest);
                            if (File.Exists(workingDest))
                            {
                                resizePNGImage(workingDest, finalDest, 32);
                                PNGImage2DataURI(finalDest, finalDestDataURI);

                                // If we succeeded in creating the data URI, we are done.
                                if (File.Exists(finalDestDataURI))
                                {
                                    break;
                                }
                            }
                        }
                    }
                    // Reached on both break and normal loop end, so the key is always released
                    // once opened.
                    key.Close();
                }

                // Fallback runs only if no registry entry produced a working copy, using the
                // shared default picture under ProgramData.
                if(!File.Exists(workingDest))
                {
                    avatarFile = string.Format(@"{0}\Microsoft\User Account Pictures\user-32.png", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
                    if (File.Exists(avatarFile))
                    {
                        convertToPNG(avatarFile, workingDest);
                        if (File.Exists(workingDest))
                        {
                            resizePNGImage(workingDest, finalDest, 32);
                            PNGImage2DataURI(finalDest, finalDestDataURI);
                        }
                    }
                }
            }
        }

        // function to convert any image type/file into png and write to a specified destination file
        private static void convertToPNG(string srcPath, string destPath)
        {
            try
            {
                // Image.FromFile keeps the source locked until disposed; the using block releases
                // it before the method returns.
                using (var img = Image.FromFile(srcPath))
                {
                    // if file is already a PNG, we don't need to convert.  Just copy it.
                    if (img.RawFormat.Equals(System.Drawing.Imaging.ImageFormat.Png))
                    {
                        // PNG sources are byte-copied rather than re-encoded, preserving the
                        // original data.
                        File.Copy(srcPath, destPath);
                    }
                    else
                    {
                        img.Save(destPath, System.Drawing.Imaging.ImageFormat.Png);
                    }
                }
            }
            catch (System.Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }

        // function to create a PNG with biggest dimension equal to [toWidth]. Aspect-ratio is preserved.
        private static void resizePNGImage(string srcPath, string destPath, int toWidth)
        {
            try
            {
                // Loading from a memory buffer keeps the source file unlocked; the stream must
                // stay open while the Image is alive, hence the nested using.
                byte[] buf = File.ReadAllBytes(srcPath);
                using (System.IO.MemoryStream byteStream = new System.IO.MemoryStream(buf))
                using (Image image = Image.FromStream(byteStream))
                {
                    int width = image.Width;
                    int origHeight = image.Height;

                    int newWidth = toWidth;
                    int newHeight = origHeight;
                    // Integer division truncates. A 96x48 image: width 96 > 32, so height =
                    // 48*32/96 = 16, width 32, giving 32x16.
                    if (width > newWidth)
                    {
                        newHeight = (origHeight * newWidth) / width;
                        width = newWidth;
                    }
                    // A tall 48x96 image first becomes 32x64; 64 > 32, so width = 32*32/64 = 16
                    // and height 32, giving 16x32. Images within 32x32 keep their size.
                    if (newHeight > newWidth)
                    {
                        width = (width * newWidth) / newHeight;
                        newHeight = newWidth;
                    }

                    // The abort callback is required by the API signature and returns false.
                    using (Image thumbnail = image.GetThumbnailImage(width, newHeight, () => false, System.IntPtr.Zero))
                    {
                        thumbnail.Save(destPath);
                    }
                }
            }
            catch (System.Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }

        // function to encode a PNG file as a data URI
        private static void PNGImage2DataURI(string srcPath, string destPath)
        {
            try
            {
                byte[] buf = File.ReadAllBytes(srcPath);

                string base64 = Convert.ToBase64String(buf);
                using (StreamWriter writer = new StreamWriter(destPath))
                {
                    // Written as one line with a trailing newline, prefixed so the content can be
                    // used directly as an image source.
                    writer.WriteLine("data:image/png;base64," + base64);
                }
            }
            catch (System.Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }
    }
}
