/*
 * Runs the layer manager end to end from one argument, the working folder. It builds a
 * StandInApplication with two microscope modes and starts the TileLayerService with its plug-ins.
 * It then creates a 1 mm square tile layer in the project's first layer group, turns that layer
 * into a template and adds it. Each step prints what it produced, and the collected log is written
 * out last.
 */
using System;
using System.IO;
using System.Linq;
using Maps.Common.Types;
using Maps.Plugins.Data;
using Rendario.Applications.Perseus.Project;

namespace LayerManager.Example
{
    /// <summary>
    /// Starts the layer manager as the application would, makes a tile layer over a 1 mm square
    /// and a template from it, and prints what it got.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exactly one argument is required. Anything else prints the usage line and exits with
            // code 2, apart from the success code 0.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: Example <working folder>");
                return 2;
            }

            var app = new StandInApplication(args[0], "SEM", "FIB");
            // StandInApplication does not call Initialize itself, so the service is started here
            // with its plug-ins before its Templates are listed.
            app.Service.Initialize(app.Plugins);
            Console.WriteLine($"Templates after start: {string.Join(", ", app.Service.Templates.Select(t => $"{t.DisplayName} ({t.Mode})"))}");

            var group = app.Project.LayerGroups[0];
            var layer = app.Service.CreateNewTileLayer(new TileLayerCreationParameters
            {
                TargetGroup = group,
                Position = new Position { X = new Length(0.002), Y = new Length(0.001) },
                Width = new Length(0.001),
                Height = new Length(0.001),
                AreaRotation = new Angle(0),
                ExpandParent = true,
                CoverBounds = true
            });
            Console.WriteLine($"Tile layer '{layer.DisplayName}' in '{group.DisplayName}': {layer.Rows} x {layer.Columns} tiles");

            var template = app.Service.CreateTemplateFromTileLayer(layer);
            app.Service.AddTemplate(template);
            Console.WriteLine($"Templates: {string.Join(", ", app.Service.Templates.Select(t => $"{t.DisplayName} ({t.Mode})"))}");
            // Lists whatever files the templates folder holds at this point, after the new
            // template was added.
            foreach (var file in Directory.GetFiles(app.TemplatesFolder))
            {
                Console.WriteLine($"Written: {file}");
            }

            Console.Write(app.Log);
            return 0;
        }
    }
}
