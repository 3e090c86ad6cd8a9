// Stand-in for the Gum UI library (project files), which no registry here serves: only the members
// this program calls. It reads the screen and component lists of a .gumx project and builds an
// element's instances from its .gusx/.gucx file, every size taken as absolute.
using System.Globalization;
using System.Xml.Linq;
using Gum.GueDeriving;
using Gum.Managers;
using Gum.Wireframe;
using Microsoft.Xna.Framework.Graphics;

namespace Gum.DataTypes;

public enum DimensionUnitType
{
    Absolute,
}

/// <summary>A Gum project: the screens and components its .gumx file lists.</summary>
public sealed class GumProjectSave
{
    public List<ScreenSave> Screens { get; } = [];

    internal List<ComponentSave> Components { get; } = [];

    /// <summary>Reads the project at <paramref name="path"/>; null when it is missing or unreadable.</summary>
    internal static GumProjectSave? Load(string path)
    {
        if (!File.Exists(path))
        {
            Console.WriteLine($"[Gum] project not found ({path}).");
            return null;
        }
        try
        {
            var root = XDocument.Load(path).Root!;
            var folder = Path.GetDirectoryName(path)!;
            var project = new GumProjectSave();
            foreach (var name in ReferenceNames(root, "ScreenReference"))
                project.Screens.Add(new ScreenSave(name, folder, Path.Combine(folder, "Screens", name + ".gusx")));
            foreach (var name in ReferenceNames(root, "ComponentReference"))
                project.Components.Add(new ComponentSave(name, folder, Path.Combine(folder, "Components", name + ".gucx")));
            return project;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Xml.XmlException)
        {
            Console.WriteLine($"[Gum] project unreadable ({path}): {exception.Message}");
            return null;
        }
    }

    private static IEnumerable<string> ReferenceNames(XElement root, string element)
        => root.Descendants(element).Select(reference => reference.Element("Name")?.Value).OfType<string>();
}

/// <summary>A screen or component of the project, built into a runtime tree on demand.</summary>
public abstract class ElementSave(string name, string projectFolder, string filePath)
{
    public string Name { get; } = name;

    internal string FilePath { get; } = filePath;

    /// <summary>Folder of the .gumx file; the files an element names are relative to it.</summary>
    internal string ProjectFolder { get; } = projectFolder;

    /// <summary>
    /// Builds the element: a container named after it holding its instances, with the values of
    /// its first state. Instances whose base type is a component are built from that component.
    /// </summary>
    public GraphicalUiElement ToGraphicalUiElement()
    {
        var element = new ContainerRuntime { Name = Name };
        if (!File.Exists(FilePath))
        {
            Console.WriteLine($"[Gum] element file not found ({FilePath}).");
            return element;
        }
        var document = XDocument.Load(FilePath).Root!;
        var instances = new Dictionary<string, GraphicalUiElement>();
        var parents = new Dictionary<string, string>();
        foreach (var instance in document.Elements("Instance"))
        {
            var instanceName = instance.Element("Name")?.Value ?? string.Empty;
            var created = Create(instance.Element("BaseType")?.Value ?? string.Empty);
            created.Name = instanceName;
            instances[instanceName] = created;
        }
        var state = document.Elements("State").FirstOrDefault();
        foreach (var variable in state?.Elements("Variable") ?? [])
        {
            var fullName = variable.Element("Name")?.Value ?? string.Empty;
            var value = variable.Element("Value")?.Value ?? string.Empty;
            var dot = fullName.LastIndexOf('.');
            var owner = dot < 0 ? null : fullName[..dot];
            var property = fullName[(dot + 1)..];
            var target = owner is null ? element : instances.GetValueOrDefault(owner);
            if (target is null)
                continue;
            if (property == "Parent" && owner is not null)
                parents[owner] = value.Split('.')[0];
            else
                Apply(target, property, value);
        }
        foreach (var (instanceName, instance) in instances)
            (parents.TryGetValue(instanceName, out var parent) ? instances.GetValueOrDefault(parent) ?? element : element).AddChild(instance);
        return element;
    }

    private static GraphicalUiElement Create(string baseType) => baseType switch
    {
        "Container" => new ContainerRuntime(),
        "Sprite" => new SpriteRuntime(true, true),
        "Text" => new TextRuntime(true),
        "ColoredRectangle" or "Rectangle" => new RectangleRuntime(true),
        _ => ObjectFinder.Self.GetElementSave(baseType)?.ToGraphicalUiElement() ?? new ContainerRuntime(),
    };

    private void Apply(GraphicalUiElement target, string property, string value)
    {
        static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
        switch (property)
        {
            case "X": target.X = Number(value); break;
            case "Y": target.Y = Number(value); break;
            case "Width": target.Width = Number(value); break;
            case "Height": target.Height = Number(value); break;
            case "Visible": target.Visible = bool.Parse(value); break;
            case "Text" when target is TextRuntime text: text.Text = value; break;
            case "Font" when target is TextRuntime text: text.FontFamily = value; break;
            case "FontSize" when target is TextRuntime text: text.FontSize = (int)Number(value); break;
            case "SourceFile" when target is SpriteRuntime sprite && GumService.Default.GraphicsDevice is { } device:
                var file = Path.Combine(ProjectFolder, value);
                if (File.Exists(file))
                    sprite.Texture = Texture2D.FromFile(device, file);
                break;
        }
    }
}

public sealed class ScreenSave(string name, string projectFolder, string filePath) : ElementSave(name, projectFolder, filePath);

public sealed class ComponentSave(string name, string projectFolder, string filePath) : ElementSave(name, projectFolder, filePath);
