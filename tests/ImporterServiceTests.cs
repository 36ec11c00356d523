using System;
using System.IO;
using System.Linq;
using Xunit;

namespace BranoZa
{
    public sealed class ImporterServiceTests
    {
        [Fact]
        public void AnalyzeAcceptsValidInputAndGivesThePawnLine()
        {
            using (TestGame game = new TestGame())
            {
                Analysis result = ImporterService.Analyze(game.Settings());
                Assert.Empty(result.Errors);
                Assert.Contains(result.Warnings, w => w.Contains("'source_name' will be repaired to 'my_floor'"));
                Assert.Contains("Assets will be stored as my_floor.dff/.txd; the COL is merged into modloader\\GalvoRix Floors\\bl_floors.col.", result.Details);
                Assert.Equal("CreateObject(15065, 1.000000, 2.000000, 3.000000, 0.000000, 0.000000, 90.000000, 300.000000);", result.PawnSnippet);
            }
        }

        [Fact]
        public void AnalyzeRejectsABadNameAndAnIdOwnedByAnotherModel()
        {
            using (TestGame game = new TestGame())
            {
                ImportSettings settings = game.Settings();
                settings.ModelName = "My Floor";
                Assert.Contains(ImporterService.Analyze(settings).Errors, e => e.StartsWith("Model name must be"));

                game.WriteText("gta/SAMP/CUSTOM.ide", "objs\n15065, other_floor, other_floor, 300.0, 0\nend\n");
                Analysis taken = ImporterService.Analyze(game.Settings());
                Assert.False(taken.IsValid);
                Assert.Contains(taken.Errors, e => e.Contains("already assigned to 'other_floor'"));
            }
        }

        [Fact]
        public void InstallWritesEveryFileAndReplacesOnASecondInstall()
        {
            using (TestGame game = new TestGame())
            {
                ImporterService.Install(game.Settings());
                ImporterService.Install(game.Settings());

                ImgArchive img = ImgArchive.Read(game.Samp("custom.img"));
                Assert.Equal(new[] { "my_floor.dff", "my_floor.txd" }, img.Entries.Select(e => e.Name).ToArray());
                byte[] library = File.ReadAllBytes(ImporterService.GetExternalCollisionPath(game.Game));
                Assert.Equal(new[] { "my_floor" }, ImporterService.SplitCollisionLibrary(library, "test").Select(ImporterService.ReadCollisionModelName).ToArray());
                Assert.Equal(ImporterService.CollisionLoadDirective, File.ReadAllText(ImporterService.GetExternalCollisionLoaderPath(game.Game)));
                Assert.Equal("objs\n15065, my_floor, my_floor, 300.0, 0\nend\n", File.ReadAllText(game.Samp("CUSTOM.ide")));
                Assert.Equal("inst\n# BLI:my_floor:15065\n15065, my_floor, 0, 1.000000, 2.000000, 3.000000, 0.000000, 0.000000, 0.707107, 0.707107, -1\nend\n",
                    File.ReadAllText(game.Samp("SAMP.ipl")));
            }
        }

        [Fact]
        public void AFailingInstallLeavesTheFilesAsTheyWere()
        {
            using (TestGame game = new TestGame())
            {
                game.WriteText("gta/SAMP/SAMP.ipl", "end\n");
                string[] files = { game.Samp("custom.img"), game.Samp("CUSTOM.ide"), game.Samp("SAMP.ipl") };
                byte[][] before = files.Select(File.ReadAllBytes).ToArray();

                Assert.Throws<InvalidDataException>(() => ImporterService.Install(game.Settings()));

                Assert.Equal(before, files.Select(File.ReadAllBytes).ToArray());
                Assert.False(File.Exists(ImporterService.GetExternalCollisionPath(game.Game)));
                Assert.False(File.Exists(ImporterService.GetExternalCollisionLoaderPath(game.Game)));
            }
        }
    }
}
