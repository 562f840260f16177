/*
 * Runs represent.dll in a separate dotnet process and checks the files it writes and the text it
 * prints. Each test instance gets its own temporary directory, because xUnit builds a new instance
 * for every test. Run writes the tree there, swaps the IN and OUT placeholders for real paths, and
 * returns the exit code. Dispose removes the directory afterwards.
 */
using System;
using System.Diagnostics;
using IO = System.IO;
using Xunit;

namespace report.Tests
{
    // Runs the built represent.dll as a user does: its error paths call Environment.Exit.
    public class RepresentTests : IDisposable
    {
        /// <summary>
        /// A unique directory per instance keeps tree.nwk and out.txt from colliding between tests.
        /// </summary>
        private readonly string dir = IO.Directory.CreateTempSubdirectory("represent").FullName;
        private string Input { get { return IO.Path.Combine(dir, "tree.nwk"); } }
        private string Output { get { return IO.Path.Combine(dir, "out.txt"); } }

        /// <summary>
        /// A null tree skips writing, so IN names a file that does not exist. A null locale leaves
        /// the child's environment unchanged.
        /// </summary>
        private int Run(string tree, string args, out string printed, string locale = null)
        {
            if (tree != null) IO.File.WriteAllText(Input, tree);
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            if (locale != null) start.Environment["LC_ALL"] = locale;
            start.ArgumentList.Add(IO.Path.Combine(AppContext.BaseDirectory, "represent.dll"));
            // Arguments are split on single spaces, so no argument can contain a space.
            foreach (string a in args.Split(' '))
            {
                start.ArgumentList.Add(a == "IN" ? Input : a == "OUT" ? Output : a);
            }
            using (Process p = Process.Start(start))
            {
                // Standard output is read to the end before WaitForExit, so a full pipe cannot
                // block the child while the test waits.
                printed = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        public void Dispose()
        {
            // Deleting recursively also removes out.txt.small and out.txt.para.
            IO.Directory.Delete(dir, true);
        }

        [Theory]
        [InlineData("(((Homo_sapiens_1:0.1,Pan_troglodytes_1:0.1):0.2,(Homo_sapiens_2:0.15,Pan_troglodytes_2:0.12):0.2):0.1,Mus_musculus_1:0.3);", null)]
        // a comma decimal separator in the machine's locale
        [InlineData("(((Homo_sapiens_1:0.1,Pan_troglodytes_1:0.1):0.2,(Homo_sapiens_2:0.15,Pan_troglodytes_2:0.12):0.2):0.1,Mus_musculus_1:0.3);", "fr_FR.UTF-8")]
        // paralogs in three subclades, two of them pruned
        [InlineData("(((Homo_sapiens_1:0.1,Pan_troglodytes_1:0.1):0.1,(Homo_sapiens_2:0.1,Pan_troglodytes_2:0.1):0.2,(Homo_sapiens_3:0.1,Pan_troglodytes_3:0.1):0.3):0.1,Mus_musculus_1:0.3);", null)]
        // two unary nodes in a row
        [InlineData("((((Homo_sapiens_1:0.1):0.1):0.1,(Pan_troglodytes_1:0.1,Pan_troglodytes_2:0.2):0.1):0.1,Mus_musculus_1:0.3);", null)]
        public void WritesOneToOneOrthologs(string tree, string locale)
        {
            string printed;
            // The third argument names the outgroup species.
            int code = Run(tree, "IN OUT Mus_musculus", out printed, locale);
            Assert.Equal(0, code);
            // Lines are compared in order, so the writing order is part of what is checked.
            Assert.Equal(new string[] { "Homo_sapiens_1", "Pan_troglodytes_1", "Mus_musculus_1" }, IO.File.ReadAllLines(Output));
        }

        [Fact]
        public void WritesSmallWhenASpeciesIsLost()
        {
            string printed;
            Run("(((Human_1:0.1,Chimp_1:0.1):0.2,(Human_2:0.1,Gorilla_1:0.1):0.3):0.1,Mouse_1:0.3);", "IN OUT Mouse", out printed);
            // A lost species diverts the result to a ".small" file instead of the plain output.
            Assert.Equal(new string[] { "Human_1", "Chimp_1", "Mouse_1" }, IO.File.ReadAllLines(Output + ".small"));
            Assert.False(IO.File.Exists(Output));
        }

        [Fact]
        public void WritesParaMarkerWhenParalogsBlockExtraction()
        {
            string printed;
            Run("((Human_1:0.1,Mouse_2:0.1):0.2,(Chimp_1:0.1,Mouse_1:0.3):0.1);", "IN OUT Mouse", out printed);
            Assert.True(IO.File.Exists(Output + ".para"));
            Assert.False(IO.File.Exists(Output));
        }

        [Theory]
        [InlineData("(A_1:0.1,B_1:0.2);", "IN OUT", "Usage:", 0)]
        [InlineData(null, "IN OUT Mouse", "No input file exists.", 0)]
        [InlineData("((Human_1:0.1,Chimp_1:0.1):0.2,Rat_1:0.3);", "IN OUT Mouse", "Some outgroups are not exist in the newick tree.", 1)]
        [InlineData("((Human_1:0.1,Chimp_1):0.2,Mouse_1:0.3);", "IN OUT Mouse", "All edges of the input tree should have branch lengths.", 1)]
        [InlineData("((Human:0.1,Chimp_1:0.1):0.2,Mouse_1:0.3);", "IN OUT Mouse", "The gene name should consist of <species name>_<gene number>.", 1)]
        public void ErrorPathsPrintTheirMessage(string tree, string args, string message, int exitCode)
        {
            string printed;
            int code = Run(tree, args, out printed);
            Assert.Contains(message, printed);
            // The usage and missing-file cases expect exit code 0; the tree errors expect 1.
            Assert.Equal(exitCode, code);
            Assert.False(IO.File.Exists(Output));
        }
    }
}
