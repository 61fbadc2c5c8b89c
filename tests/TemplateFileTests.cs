/*
 * Tests how the layer service turns tile layers into tile set templates and back, and how
 * templates and single grids move through files. Templates live as <guid>.gridx files in the
 * application's templates folder and are read back with ReadTemplate. Lists of templates are
 * exported and imported as one DataContractSerializer file. Layers copied into or out of a
 * template are separate objects with their transform history cleared, and the layer's analytics
 * settings follow the template. The import tests check that a failed import leaves the template
 * list and the folder as they were.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using Maps.Common.Utils;
using Maps.Plugins.Adapters;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.LayerManager;
using Rendario.Applications.Perseus.Project;
using Rendario.Common.Quantities;
using Rendario.Types;
using Xunit;
using Length = Rendario.Types.Length;

namespace LayerManager.Tests
{
    public class TemplateFileTests : TestFolder
    {
        [Fact]
        public void CreateTemplateFromTileLayer_CopiesTheLayerWithMaskAndHistoryReset_LeavingTheSourceAlone()
        {
            var app = Start();
            app.Service.Initialize(app.Plugins);
            var layer = AddLayer(app);
            layer.MaskShape = MaskShape.Circle;
            layer.TransformHistory.Add(new Matrix(1, 0, 0, 1, 1e-3, 0));
            layer.Visible = false;
            // Analytics settings stored through the layer's adapter must reappear in the analytics
            // template registered under the new template's Guid.
            layer.CreateAdapter().GetAnalyticsDataset().Settings["threshold"] = "5";

            var template = app.Service.CreateTemplateFromTileLayer(layer);

            Assert.Equal("New template", template.DisplayName);
            Assert.Equal("SEM", template.Mode);
            Assert.NotSame(layer, template.TileLayer);
            Assert.Equal(MaskShape.None, template.TileLayer.MaskShape);
            Assert.All(template.TileLayer.Tiles.Cast<TileData>(), tile => Assert.True(tile.Queued));
            Assert.Empty(template.TileLayer.TransformHistory);
            Assert.True(template.TileLayer.Visible);
            // The asserts from here on check that the source layer stayed as it was set up.
            Assert.Equal(MaskShape.Circle, layer.MaskShape);
            Assert.Contains(layer.Tiles.Cast<TileData>(), tile => !tile.Queued);
            Assert.Single(layer.TransformHistory);
            Assert.False(layer.Visible);
            Assert.Contains("OnCreateTemplate", app.TemplateManager.Calls);
            Assert.Equal("5", app.Analytics.GetTemplate(template.Guid).Dataset.Settings["threshold"]);
            Assert.True(app.Analytics.GetTemplate(template.Guid).IsTemplateEnabled);
        }

        [Fact]
        public void TemplateNames_AreMadeUniqueInTheMode_IgnoringCase()
        {
            var app = Start();
            app.Service.Initialize(app.Plugins);
            // 'new TEMPLATE' differs from the default name 'New template' only in case, so it
            // already counts as a clash.
            app.Service.AddTemplate(NewTemplate(app, "new TEMPLATE"));
            var layer = AddLayer(app);

            var names = new List<string>();
            for (var i = 0; i < 2; i++)
            {
                // Each name is chosen when the template is created, against the templates added so
                // far; adding the first before creating the second is what moves the second to
                // '(2)'.
                var template = app.Service.CreateTemplateFromTileLayer(layer);
                app.Service.AddTemplate(template);
                names.Add(template.DisplayName);
            }

            Assert.Equal(new[] { "New template (1)", "New template (2)" }, names);
        }

        [Fact]
        public void CopyTileLayerToTemplate_ReplacesTheTemplatesLayer_AndRewritesItsFile()
        {
            var app = Start();
            app.Service.Initialize(app.Plugins);
            var template = NewTemplate(app, "Mine");
            app.Service.AddTemplate(template);
            var layer = AddLayer(app);
            layer.Rows = 5;
            // An identity entry is enough to check that history is not carried into the template.
            layer.TransformHistory.Add(Matrix.Identity);
            layer.CreateAdapter().GetAnalyticsDataset().Settings["threshold"] = "7";

            app.Service.CopyTileLayerToTemplate(layer, template);

            // The template's own file is rewritten, so reading it back shows the new row count.
            var saved = ReadTemplate(Path.Combine(app.TemplatesFolder, $"{template.Guid}.gridx"));
            Assert.Equal(5u, saved.TileLayer.Rows);
            Assert.Empty(saved.TileLayer.TransformHistory);
            Assert.NotSame(layer, template.TileLayer);
            Assert.Equal("7", app.Analytics.GetTemplate(template.Guid).Dataset.Settings["threshold"]);
            Assert.Contains("OnApplyTileLayer", app.TemplateManager.Calls);
            // Both the template manager and the external template manager are told of the change.
            Assert.Contains("OnApplyTileLayer", app.ExternalTemplateManager.Calls);
        }

        [Fact]
        public void CreateTileLayerFromTemplate_AddsANamedCopyToTheCurrentGroup()
        {
            var app = Start();
            app.Service.Initialize(app.Plugins);
            // A layer named 'Grid' already exists, so the layer created from a template whose
            // layer is named 'Grid' becomes 'Grid (1)'.
            AddLayer(app, "Grid");
            var template = NewTemplate(app, "Mine");
            template.TileLayer.DisplayName = "Grid";
            app.Service.AddTemplate(template);
            // Adding a later template puts it last in the history, so the used template being last
            // afterwards shows that using a template moves it to the end.
            app.Service.AddTemplate(NewTemplate(app, "Later"));
            var history = app.Configuration.GetSettings<ITileSetTemplatesSettings>().TemplatesHistory;

            // With a null group the layer lands at the end of the project's first group, which is
            // expanded.
            var layer = app.Service.CreateTileLayerFromTemplate(null, template);

            var group = app.Project.LayerGroups[0];
            Assert.Same(layer, group.Layers.Last());
            Assert.True(group.IsExpanded);
            Assert.Equal("Grid (1)", layer.DisplayName);
            Assert.NotEqual(template.TileLayer.Guid, layer.Guid);
            Assert.Equal(template.TileLayer.Columns, layer.Columns);
            Assert.Equal(template.Guid, history.Last());
            Assert.Contains("OnCreateNewTileLayer", app.TileLayerManager.Calls);
            Assert.Contains("OnCreateTileLayer", app.TemplateManager.Calls);
        }

        [Fact]
        public void ExportedTemplates_ReplaceTheTemplatesWhenImported()
        {
            // Two modes give two factory templates, both named 'Default'.
            var app = Start("SEM", "FIB");
            app.Service.Initialize(app.Plugins);
            var mine = NewTemplate(app, "Mine");
            app.Service.AddTemplate(mine);
            var path = Path.Combine(Folder, "templates.xml");
            // false means an existing file at path is not overwritten; here there is none yet.
            app.Service.ExportTemplates(path, false);
            app.Service.RemoveTemplate(mine);
            app.Service.AddTemplate(NewTemplate(app, "Dropped"));

            // The import replaces the template set: 'Dropped' goes, 'Mine' returns, each mode
            // keeps one factory template, and the .gridx files match the resulting templates one
            // to one.
            app.Service.ImportTemplates(path);

            Assert.Equal(new[] { "Default", "Default", "Mine" }, app.Service.Templates.Select(t => t.DisplayName).OrderBy(n => n));
            Assert.Equal(new[] { "FIB", "SEM" }, app.Service.Templates.Where(t => t.IsFactory).Select(t => t.Mode).OrderBy(m => m));
            Assert.Equal(app.Service.Templates.Select(t => $"{t.Guid}.gridx").OrderBy(n => n),
                Directory.GetFiles(app.TemplatesFolder, "*.gridx").Select(Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public void ImportTemplates_OfAFileThatIsNoTemplateList_ThrowsAndChangesNothing()
        {
            var app = Start();
            app.Service.Initialize(app.Plugins);
            app.Service.AddTemplate(NewTemplate(app, "Mine"));
            var path = Path.Combine(Folder, "single.gridx");
            // A single template file is not a template list, so the import must reject it.
            WriteTemplate(path, NewTemplate(app, "Single"));
            var before = app.Service.Templates.ToList();
            var files = Directory.GetFiles(app.TemplatesFolder);

            Assert.Throws<TemplateFileLoadFailedException>(() => app.Service.ImportTemplates(path));

            Assert.Equal(before, app.Service.Templates);
            Assert.Equal(files, Directory.GetFiles(app.TemplatesFolder));
        }

        [Fact]
        public void ImportTemplates_ThatFailsAfterTheBackup_RestoresTheBackedUpTemplates()
        {
            var app = Start();
            app.Service.Initialize(app.Plugins);
            var imported = NewTemplate(app, "Imported");
            var path = Path.Combine(Folder, "templates.xml");
            app.Service.AddTemplate(imported);
            app.Service.ExportTemplates(path, false);
            app.Service.RemoveTemplate(imported);
            var mine = NewTemplate(app, "Mine");
            app.Service.AddTemplate(mine);
            // A directory at the path the imported template's file needs makes writing it fail
            // partway through the import, which must then restore 'Mine' and its file.
            Directory.CreateDirectory(Path.Combine(app.TemplatesFolder, $"{imported.Guid}.gridx"));

            Assert.ThrowsAny<System.Exception>(() => app.Service.ImportTemplates(path));

            Assert.Equal(new[] { "Default", "Mine" }, app.Service.Templates.Select(t => t.DisplayName).OrderBy(n => n));
            Assert.Equal("Mine", ReadTemplate(Path.Combine(app.TemplatesFolder, $"{mine.Guid}.gridx")).DisplayName);
        }

        [Fact]
        public void ExportTemplates_WithoutOverwrite_LeavesAnExistingFile()
        {
            var app = Start();
            app.Service.Initialize(app.Plugins);
            app.Service.AddTemplate(NewTemplate(app, "Mine"));
            var path = Path.Combine(Folder, "templates.xml");
            File.WriteAllText(path, "kept");

            app.Service.ExportTemplates(path, false);
            Assert.Equal("kept", File.ReadAllText(path));

            app.Service.ExportTemplates(path, true);
            using (var stream = File.OpenRead(path))
            {
                // The exported list holds only 'Mine', not the factory 'Default' template the
                // service also has.
                Assert.Equal("Mine", Assert.Single(DataContractSerializer.Deserialize<List<TileSetTemplate>>(stream)).DisplayName);
            }
        }

        [Fact]
        public void ImportGrid_OfAFileThatIsNoGrid_ThrowsALoadError()
        {
            var app = Start();
            app.Service.Initialize(app.Plugins);
            var path = Path.Combine(Folder, "broken.gridx");
            File.WriteAllText(path, "no grid");

            // The bad file is reported as a template load failure and the group gets no layer.
            Assert.Throws<TemplateFileLoadFailedException>(() => app.Service.ImportGrid(app.Project.LayerGroups[0], path));
            Assert.Empty(app.Project.LayerGroups[0].Layers);
        }

        [Fact]
        public void ExportedGrid_IsImportedIntoAGroupOfAnotherProject()
        {
            var app = Start();
            app.Service.Initialize(app.Plugins);
            var layer = AddLayer(app);
            // An HFW of 50 µm reads back as a raw 50e-6, and the origin of 1 mm, 2 mm as 1e-3,
            // 2e-3.
            layer.TileHfw = new Length(50, LinearUnit.Micrometers);
            layer.OverlapHorizontal = new Quantity(20);
            layer.Origin = new Rendario.Applications.SAL.Position(new Length(1, LinearUnit.Millimeters), new Length(2, LinearUnit.Millimeters), null, null, null);
            layer.LayerRotation = new Angle(10, AngleUnit.Degrees);
            var path = Path.Combine(Folder, "grid.gridx");

            app.Service.ExportGrid(layer, path);
            var target = new PerseusProject(Path.Combine(Folder, "Other"));
            target.LayerGroups.Add(new LayerGroup { DisplayName = "Imported" });
            // The target is made the current project before importing into one of its groups.
            app.Projects.CurrentProject = target;
            var imported = app.Service.ImportGrid(target.LayerGroups[0], path);

            Assert.Same(imported, Assert.Single(target.LayerGroups[0].Layers));
            Assert.Equal((layer.Rows, layer.Columns), (imported.Rows, imported.Columns));
            Assert.Equal(50e-6, imported.TileHfw.RawValue, 12);
            Assert.Equal(20, imported.OverlapHorizontal.RawValue);
            Assert.Equal((1e-3, 2e-3), (imported.Origin.X.RawValue, imported.Origin.Y.RawValue));
            Assert.Equal(10, imported.LayerRotation.GetValue(AngleUnit.Degrees), 9);
            Assert.Contains("OnImportGrid", app.TileLayerManager.Calls);
        }
    }
}
