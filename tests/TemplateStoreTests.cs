/*
 * Tests how the template service builds and keeps its store of templates in the application's
 * templates folder. Initialize creates a factory template per mode when none is on disk and
 * migrates user templates from versioned legacy folders. It also skips corrupt files with a logged
 * error and drops history entries of missing templates. Adding and removing templates write and
 * delete their files and raise events. Per-holder default templates persist in an XML file that
 * the next service started on the same folder reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rendario.Applications.Perseus.Project;
using Xunit;

namespace LayerManager.Tests
{
    public class TemplateStoreTests : TestFolder
    {
        [Fact]
        public void Initialize_OnEmptyAppData_CreatesDefaultFactoryTemplateFileForTheMode()
        {
            var app = Start("SEM");

            app.Service.Initialize(app.Plugins);

            var template = Assert.Single(app.Service.Templates);
            Assert.True(template.IsFactory);
            Assert.Equal("SEM", template.Mode);
            var file = Path.Combine(app.TemplatesFolder, $"{template.Guid}.gridx");
            Assert.Equal(new[] { file }, Directory.GetFiles(app.TemplatesFolder, "*.gridx"));
            // Exactly one file is written, and the template read back from it is the mode's
            // default.
            Assert.True(ReadTemplate(file).IsDefault);
        }

        [Fact]
        public void Initialize_MigratesLegacyUserTemplatesOnly_AndRecordsThem()
        {
            var app = Start("SEM");
            // Legacy templates live under AppData/<version>/Templates; the folder 'old' is not a
            // version and the file 'not-a-guid' is not a Guid, so both are ignored.
            var legacy = Path.Combine(app.ConfigurationProvider.AppDataFullPath, "1.5", "Templates");
            var user = NewTemplate(app, "User");
            var factory = NewTemplate(app, "Old factory", isFactory: true);
            var present = NewTemplate(app, "Present");
            var imported = NewTemplate(app, "Deleted after import");
            foreach (var t in new[] { user, factory, present, imported }) WriteTemplate(Path.Combine(legacy, $"{t.Guid}.gridx"), t);
            WriteTemplate(Path.Combine(legacy, "not-a-guid.gridx"), NewTemplate(app, "Not a Guid"));
            WriteTemplate(Path.Combine(app.ConfigurationProvider.AppDataFullPath, "old", "Templates", $"{Guid.NewGuid()}.gridx"), NewTemplate(app, "Not a version"));
            present.DisplayName = "Present, current";
            // The current folder already holds 'Present' under a newer name, and that current copy
            // wins over the legacy one.
            WriteTemplate(Path.Combine(app.TemplatesFolder, $"{present.Guid}.gridx"), present);
            var settings = app.Configuration.GetSettings<Rendario.Applications.Perseus.Interfaces.ITileSetTemplatesSettings>();
            // 'Deleted after import' is recorded as already imported from 1.5, so it is not
            // brought back.
            settings.ImportedTemplatesByVersion[new Version(1, 5)] = new List<Guid> { imported.Guid };

            app.Service.Initialize(app.Plugins);

            Assert.Equal(new[] { "Default", "Present, current", "User" }, app.Service.Templates.Select(t => t.DisplayName).OrderBy(n => n));
            // Only the newly migrated 'User' joins the 1.5 record; 'Present', already there, and
            // the factory template are not recorded.
            Assert.Equal(new[] { imported.Guid, user.Guid }.OrderBy(g => g), settings.ImportedTemplatesByVersion[new Version(1, 5)].OrderBy(g => g));
        }

        [Fact]
        public void Initialize_SkipsAndLogsCorruptFile_AndDropsHistoryOfMissingTemplates()
        {
            var app = Start("SEM");
            var kept = NewTemplate(app, "Kept");
            WriteTemplate(Path.Combine(app.TemplatesFolder, $"{kept.Guid}.gridx"), kept);
            File.WriteAllText(Path.Combine(app.TemplatesFolder, $"{Guid.NewGuid()}.gridx"), "<not a template");
            var history = app.Configuration.GetSettings<Rendario.Applications.Perseus.Interfaces.ITileSetTemplatesSettings>().TemplatesHistory;
            // The unknown Guid comes first in the history, and dropping it moves kept to index 0.
            history.AddRange(new[] { Guid.NewGuid(), kept.Guid });

            app.Service.Initialize(app.Plugins);

            Assert.Equal(new[] { "Default", "Kept" }, app.Service.Templates.Select(t => t.DisplayName).OrderBy(n => n));
            Assert.Contains("ERROR Error reading tile set template", app.Log.ToString());
            Assert.Equal(kept.Guid, history[0]);
        }

        [Fact]
        public void SecondService_OnSameFolder_HasOneFactoryTemplatePerMode_AndKeepsUserDefault()
        {
            var first = Start("SEM", "FIB");
            first.Service.Initialize(first.Plugins);
            var user = NewTemplate(first, "Mine");
            first.Service.AddTemplate(user);
            // Setting IsDefault after adding rewrites the user template's file, so the second
            // service reads it as default.
            user.IsDefault = true;

            var second = Start("SEM", "FIB");
            second.Service.Initialize(second.Plugins);

            var factories = second.Service.Templates.Where(t => t.IsFactory).ToList();
            Assert.Equal(new[] { "FIB", "SEM" }, factories.Select(t => t.Mode).OrderBy(m => m));
            Assert.True(second.Service.Templates.Single(t => t.Guid == user.Guid).IsDefault);
            // With the user's template default, the SEM factory template is not default while the
            // FIB one is, and no extra factory files appear, leaving three in the folder.
            Assert.False(factories.Single(t => t.Mode == "SEM").IsDefault);
            Assert.True(factories.Single(t => t.Mode == "FIB").IsDefault);
            Assert.Equal(3, Directory.GetFiles(second.TemplatesFolder, "*.gridx").Length);
        }

        [Fact]
        public void AddAndRemoveTemplate_WriteAndDeleteItsFile_KeepHistory_AndRaiseEvents()
        {
            var app = Start();
            app.Service.Initialize(app.Plugins);
            var events = new List<string>();
            app.Service.TemplateAdded += (s, e) => events.Add("added " + e.Data.DisplayName);
            app.Service.TemplateRemoved += (s, e) => events.Add("removed " + e.Data.DisplayName);
            app.Service.TemplatesChanged += (s, e) => events.Add("changed");
            var history = app.Configuration.GetSettings<Rendario.Applications.Perseus.Interfaces.ITileSetTemplatesSettings>().TemplatesHistory;
            var template = NewTemplate(app, "Mine");
            var file = Path.Combine(app.TemplatesFolder, $"{template.Guid}.gridx");

            app.Service.AddTemplate(template);
            // Renaming after adding rewrites the file, so the store saves on property changes.
            template.DisplayName = "Renamed";

            Assert.Equal("Renamed", ReadTemplate(file).DisplayName);
            Assert.Equal(template.Guid, history.Last());

            app.Service.RemoveTemplate(template);
            // After removal, a rename neither recreates the file nor raises an event; the event
            // list ends with the second 'changed'.
            template.DisplayName = "After removal";

            Assert.False(File.Exists(file));
            Assert.DoesNotContain(template.Guid, history);
            Assert.DoesNotContain(template, app.Service.Templates);
            Assert.Equal(new[] { "added Mine", "changed", "removed Renamed", "changed" }, events);
        }

        [Fact]
        public void ActiveTemplate_RaisesChangedOnlyWhenTheValueChanges()
        {
            var app = Start();
            app.Service.Initialize(app.Plugins);
            var raised = new List<TileSetTemplate>();
            app.Service.ActiveTemplateChanged += (s, e) => raised.Add(e.Data);
            var template = app.Service.Templates[0];

            app.Service.ActiveTemplate = template;
            // The repeated assignment raises nothing, and setting null raises again with null as
            // data.
            app.Service.ActiveTemplate = template;
            app.Service.ActiveTemplate = null;

            Assert.Equal(new[] { template, null }, raised);
        }

        [Fact]
        public void GetTemplatesForLayer_GivesTheTemplatesThePluginCanApply()
        {
            var app = Start("SEM", "FIB");
            app.Service.Initialize(app.Plugins);
            var otherPlugin = NewTemplate(app, "Other plug-in");
            otherPlugin.TileLayer.PluginGuid = Guid.NewGuid();
            app.Service.AddTemplate(otherPlugin);

            // The other plug-in's template is left out, and of the two factory templates only the
            // SEM one is returned.
            var templates = app.Service.GetTemplatesForLayer(new TileLayer(2, 2) { PluginGuid = app.TilePluginGuid });

            var template = Assert.Single(templates);
            Assert.True(template.IsFactory);
            Assert.Equal("SEM", template.Mode);
        }

        [Fact]
        public void DefaultTemplateForHolder_IsSaved_AndReadBackByANewService()
        {
            var app = Start();
            app.Service.Initialize(app.Plugins);
            Guid holder = Guid.NewGuid(), template = Guid.NewGuid();

            app.Service.SetDefaultTemplateForHolder(holder, template);

            var next = Start();
            next.Service.Initialize(next.Plugins);
            Assert.Equal(template, next.Service.GetDefaultTemplateIdForHolder(holder));
            // A holder with no entry gives Guid.Empty.
            Assert.Equal(Guid.Empty, next.Service.GetDefaultTemplateIdForHolder(Guid.NewGuid()));
            Assert.True(File.Exists(Path.Combine(next.TemplatesFolder, "DefaultHolderTemplates.xml")));
        }
    }
}
