/*
 * Starts HildaCrypt from its own build output, where DecrypterComponents is only embedded, on a
 * folder with a sample and a file of another kind.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace HildaCrypt.Tests
{
    /// <summary>
    /// Builds the path to the program's build output from the test's own output folder. It then
    /// runs HildaCrypt.dll through the dotnet host on a temporary folder.
    /// </summary>
    public class StartTests
    {
        [Fact]
        public void DecryptsSampleInFolderAndSkipsOtherFile()
        {
            // The test output is tests/HildaCrypt.Tests/bin/<configuration>/net10.0.
            DirectoryInfo testOutput = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            // From net10.0, five parents up gives configuration, bin, HildaCrypt.Tests, tests and
            // then the repository root.
            string root = testOutput.Parent.Parent.Parent.Parent.Parent.FullName;
            // Reuses the test's configuration name, so both builds match.
            string programOutput = Path.Combine(root, "src", "HildaCrypt", "bin", testOutput.Parent.Name, "net10.0");
            // With no DecrypterComponents.dll beside it, the run passes only if the embedded copy
            // loads.
            Assert.False(File.Exists(Path.Combine(programOutput, "DecrypterComponents.dll")));

            string folder = Directory.CreateTempSubdirectory().FullName;
            // 25000 bytes make chunks of 10240, 10240 and 4520, and the last one needs zero
            // padding.
            byte[] original = new byte[25000];
            new Random(1).NextBytes(original);
            string sample = Path.Combine(folder, "report.docx.HCY!");
            Samples.Write(sample, original, Samples.ShippedPublicKey());
            string other = Path.Combine(folder, "notes.txt");
            File.WriteAllText(other, "plain text");

            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(programOutput, "HildaCrypt.dll"));
            start.ArgumentList.Add(folder);
            using (Process process = Process.Start(start))
            {
                // Output is read to the end before WaitForExit, so a full pipe cannot block the
                // child.
                string printed = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Contains("Decrypted " + sample + " to " + Path.Combine(folder, "report.docx"), printed);
                Assert.Contains("Skipped " + other + ": not a HildaCrypt file", printed);
            }
            Assert.Equal(original, File.ReadAllBytes(Path.Combine(folder, "report.docx")));
            // The runner writes a new file and keeps the encrypted one.
            Assert.True(File.Exists(sample));
        }
    }
}
