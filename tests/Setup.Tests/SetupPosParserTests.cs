/*
 * Checks that Parse skips comments and unknown actions, matches action names ignoring case, and
 * expands only defined variables. It also checks that relative variables resolve against the
 * solution root, or against the script's folder when no root is given.
 */
using System.IO;
using Setup.Models;
using Setup.Services;
using Xunit;

namespace Setup.Tests
{
    public class SetupPosParserTests
    {
        [Fact]
        public void ParseSkipsCommentsAndUnknownActionsAndExpandsKnownVariables()
        {
            string folder = InstallRun.NewFolder();
            string path = InstallRun.WriteFile(Path.Combine(folder, "setup.pos"),
                "; comentariu\n[Setup]\nDownloadUrl=http://localhost/f.zip\n" +
                "[Variables]\nRELEASE=Release\n" +
                "[Install]\nNuExista=a|b\ncopy=${RELEASE}|${VERSION_MAJOR}\nRmDir=Vechi\n");
            string solutionRoot = InstallRun.NewFolder();

            var config = SetupPosParser.Parse(path, solutionRoot);

            Assert.Equal("http://localhost/f.zip", config.DownloadUrl);
            Assert.Equal(Path.Combine(solutionRoot, "Release"), config.Variables["RELEASE"]);
            // Only copy and RmDir count, because NuExista is not a SetupAction name.
            Assert.Equal(2, config.Commands.Count);
            var copy = config.Commands[0];
            Assert.Equal(SetupAction.Copy, copy.Action);
            Assert.Equal("Install", copy.Section);
            Assert.Equal(Path.Combine(solutionRoot, "Release"), copy.Source);
            // VERSION_MAJOR is not defined in this script, so it stays literal.
            Assert.Equal("${VERSION_MAJOR}", copy.Destination);
            Assert.Equal("Vechi", config.Commands[1].Destination);

            // A null root makes the base the folder that holds setup.pos.
            Assert.Equal(Path.Combine(folder, "Release"), SetupPosParser.Parse(path, null).Variables["RELEASE"]);
        }
    }
}
