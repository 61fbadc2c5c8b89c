using System.IO;
using System.Linq;
using Maps.Common.Utils;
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
            using (var stream = File.OpenRead(file))
            {
                Assert.True(DataContractSerializer.Deserialize<TileSetTemplate>(stream).IsDefault);
            }
        }
    }
}
