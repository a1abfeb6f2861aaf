/*
 * Runs the LorraLio program end to end in this process and checks the PNG and base64 files it
 * writes, or the usage text it prints instead. Each test seeds account-picture values in the
 * registry with SetPictures and image files with SavePicture, then calls Run, which fakes the OS
 * version, calls Main through reflection and returns what Main printed. AssertPicture then reads
 * the two output files back. The registry is shared by all instances under Root, so Dispose
 * deletes the whole AccountPicture tree as well as the test's own folder.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace LorraLio.Tests
{
    // Each test runs the program's own Main in this process, one at a time, with Mono's registry,
    // the temp folder and ApplicationData pointed into a folder of its own.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// SetPictures stores picture paths under this key in Users\&lt;SID&gt; as values Image0,
        /// Image1 and so on.
        /// </summary>
        private const string PictureKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\AccountPicture";
        /// <summary>
        /// Root is fixed during static initialisation, before any constructor changes TMPDIR, so it
        /// stays in the original temp folder and is never moved into one test's own tmp.
        /// </summary>
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "lorralio-tests");
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so each test instance gets a fresh
        /// folder.
        /// </summary>
        private readonly string dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        private readonly string outputDir;

        static ProgramTests()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
        }

        public ProgramTests()
        {
            // Backslash names such as @"\bob.png" are plain characters on Unix, so AssertPicture
            // reads files named "\bob.png" and "\bob.base64" inside this folder.
            outputDir = dir + "/out/";
            Directory.CreateDirectory(outputDir);
            Directory.CreateDirectory(dir + "/tmp");
            Directory.CreateDirectory(dir + "/home/config");
            // Mono's Path.GetTempPath reads TMPDIR, so the temp files Main writes land in this
            // test's tmp folder, which the usage test expects to stay empty.
            Environment.SetEnvironmentVariable("TMPDIR", dir + "/tmp/");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir + "/home/config");
        }

        public void Dispose()
        {
            // With false, a missing key does not throw, so tests that never called SetPictures
            // still dispose cleanly.
            Registry.LocalMachine.DeleteSubKeyTree(PictureKey, false);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void UsageIsPrintedAndNothingWritten()
        {
            // A readable picture exists, so the empty tmp and output folders checked at the end
            // show that bad arguments stop the run before any file is written.
            SetPictures("S-1-5-32-545", SavePicture(dir + "/pic.bmp", 64, 48, ImageFormat.Bmp));

            string output = Run(new Version(10, 0), "-u", "bob");
            Assert.Contains("-o/--outputdir required option is missing.", output);
            Assert.Contains("-u, --username", output);

            output = Run(new Version(10, 0), "-u", "bob", "-o", outputDir, "-x");
            Assert.Contains("-x is an unknown option.", output);

            output = Run(new Version(10, 0), "--help");
            // The stub pads the names to 20 characters: "-u, --username" is 14, so 6 spaces follow
            // it, and "-o, --outputdir" is 15, so 5 follow.
            Assert.Contains("-u, --username      Required. The local username to obtain an image from", output);
            Assert.Contains("-o, --outputdir     Required. The directory the user's image files should be written to", output);
            // With --help the stub skips the missing-option check, so no ERROR(S) block is
            // printed.
            Assert.DoesNotContain("ERROR", output);

            Assert.Empty(Directory.GetFiles(dir + "/tmp"));
            Assert.Empty(Directory.GetFiles(outputDir));
        }

        [Fact]
        public void RegistryPictureIsResizedAndEncoded()
        {
            // Only the third value names an existing file; the first two are an empty path and a
            // file that is never created.
            SetPictures("S-1-5-32-545", "", dir + "/missing.bmp", SavePicture(dir + "/pic.bmp", 64, 48, ImageFormat.Bmp));
            SetPictures(UserPrincipal.Current.Sid.ToString(), SavePicture(dir + "/own.png", 20, 10, ImageFormat.Png));

            Run(new Version(10, 0), "-u", "bob", "-o", outputDir);
            // The 64×48 picture is expected to be halved to 32×24, while the 20×10 picture below
            // stays at its own size.
            AssertPicture(32, 24);

            // Without a key under S-1-5-32-545, the account's own SID is tried
            Registry.LocalMachine.DeleteSubKeyTree(PictureKey + @"\Users\S-1-5-32-545");
            Run(new Version(10, 0), "-u", "bob", "-o", outputDir);
            AssertPicture(20, 10);
        }

        [Fact]
        public void DefaultPictureIsUsedWithoutRegistryPicture()
        {
            // This file lies outside dir, so Dispose would not remove it; the finally block
            // deletes it.
            string avatar = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Microsoft\User Account Pictures\user-32.png";
            SavePicture(avatar, 40, 100, ImageFormat.Png);
            try
            {
                Run(new Version(10, 0), "-u", "bob", "-o", outputDir);
            }
            finally
            {
                File.Delete(avatar);
            }
            // 40×100 is expected to become 12×32: the height of 100 is scaled to 32 by 0.32, and
            // 40 × 0.32 = 12.8 is expected to become 12.
            AssertPicture(12, 32);
        }

        [Fact]
        public void Windows7BitmapIsConvertedWhenItExists()
        {
            // Version 6.1 is Windows 7; with no bitmap present, no output file is expected.
            Run(new Version(6, 1), "-u", "bob", "-o", outputDir);
            Assert.Empty(Directory.GetFiles(outputDir));

            // The path is verbatim, so the doubled backslashes stay in it, making a single file in
            // dir whose name contains them.
            SavePicture(dir + @"/home\\Local\\Temp\\bob.bmp", 64, 48, ImageFormat.Bmp);
            Run(new Version(6, 1), "-u", "bob", "-o", outputDir);
            AssertPicture(32, 24);
        }

        private static string Run(Version osVersion, params string[] args)
        {
            // Overwrites Environment's private static field os, so the program sees osVersion as
            // the OS version; each test sets it again before every run.
            typeof(Environment).GetField("os", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new OperatingSystem(PlatformID.Unix, osVersion));
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // Main is static and non-public, found by the assembly-qualified name; anything it
                // throws arrives wrapped in TargetInvocationException.
                Type.GetType("LorraLio.Program, LorraLio").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
            }
            finally
            {
                // Restored in finally, so a throwing Main does not leave the console captured for
                // later runs.
                Console.SetOut(console);
            }
            return output.ToString();
        }

        private static void SetPictures(string sid, params string[] paths)
        {
            // CreateSubKey opens the key if it already exists, so a second call for the same SID
            // overwrites Image0 onward.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(PictureKey + @"\Users\" + sid))
            {
                for (int i = 0; i < paths.Length; i++)
                {
                    key.SetValue("Image" + i, paths[i]);
                }
            }
        }

        private static string SavePicture(string path, int width, int height, ImageFormat format)
        {
            // A new Bitmap is blank; only its size and file format matter to the tests.
            using (var bitmap = new Bitmap(width, height))
            {
                bitmap.Save(path, format);
            }
            return path;
        }

        // DIR\NAME.png must be a PNG of the given size, and DIR\NAME.base64 its data URI
        private void AssertPicture(int width, int height)
        {
            byte[] png = File.ReadAllBytes(outputDir + @"\bob.png");
            using (Image image = Image.FromStream(new MemoryStream(png)))
            {
                Assert.Equal(ImageFormat.Png, image.RawFormat);
                Assert.Equal(new Size(width, height), image.Size);
            }
            // The base64 file must hold exactly the data URI of the PNG's bytes followed by one
            // line break.
            Assert.Equal("data:image/png;base64," + Convert.ToBase64String(png) + Environment.NewLine, File.ReadAllText(outputDir + @"\bob.base64"));
        }
    }
}
