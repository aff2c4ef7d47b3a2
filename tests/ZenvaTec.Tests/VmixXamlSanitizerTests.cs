/*
 * Checks that VmixXamlSanitizer.Prepare rewrites a title built on another maker's controls into
 * XAML that WPF can load, and describes what it found. Title writes one UserControl into a fresh
 * temporary folder with the given body and resources, declaring the foreign clr namespace, the
 * design-time namespaces and System. Prepare takes that path and returns the rewritten XAML
 * together with its missing files, fonts, storyboards and fields, or throws VmixXamlException when
 * the title cannot be used.
 */
using System.Xml.Linq;
using ZenvaTec.Helpers;

namespace ZenvaTec.Tests;

public sealed class VmixXamlSanitizerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("zenvatec-vmix-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Always writes the same file name, so each call replaces the previous title in the folder.
    /// </summary>
    private string Title(string body, string resources = "")
    {
        string path = Path.Combine(_dir, "titulo.xaml");
        File.WriteAllText(path, $"""
            <UserControl x:Class="Titulos.Principal"
                xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
                xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml"
                xmlns:d="http://schemas.microsoft.com/expression/blend/2008"
                xmlns:mc="http://schemas.openxmlformats.org/markup-compatibility/2006"
                xmlns:v="clr-namespace:OtroFabricante.Titulos;assembly=OtroFabricante"
                xmlns:sys="clr-namespace:System;assembly=mscorlib"
                mc:Ignorable="d" d:DesignWidth="1920" Width="1920" Height="1080">
              <UserControl.Resources>{resources}</UserControl.Resources>
              <Grid>{body}</Grid>
            </UserControl>
            """);
        return path;
    }

    [Fact]
    public void TitleIsRewrittenForWpfAndDescribed()
    {
        // A one-byte logo.png beside the title makes that Source resolvable; falta.png is never
        // written, so it must come back as missing.
        File.WriteAllBytes(Path.Combine(_dir, "logo.png"), [0]);
        var info = VmixXamlSanitizer.Prepare(Title(
            """
            <v:TextBlockDesign x:Name="Titular" Text="Último momento" FontFamily="Fuente Rara" d:IsLocked="True"
                               Width="{Binding ActualWidth, Converter={StaticResource Rev}}"/>
            <Image x:Name="Foto" Source="falta.png"/>
            <Image Source="logo.png"/>
            <TextBlock x:Name="Nombre">
                Hola <Bold>mundo</Bold>
                <LineBreak/>
                segunda línea
            </TextBlock>
            """,
            """
            <Storyboard x:Key="TransitionIn"/>
            <Storyboard x:Key="TransitionOut"/>
            <Storyboard x:Key="Brillo" RepeatBehavior="Forever"/>
            <Storyboard x:Key="Cambio"/>
            <v:DoubleReverseConverter x:Key="Rev"/>
            <sys:Double x:Key="Alto">80</sys:Double>
            """));

        // The output must parse as XML, drop x:Class, the foreign assembly and the design
        // namespace, move TextBlockDesign and DoubleReverseConverter into ZenvaTec's compat
        // namespace, and leave sys:Double in its own.
        var root = XElement.Parse(info.Xaml);
        string compat = "clr-namespace:ZenvaTec.Controls.VmixCompat;assembly=ZenvaTec";
        Assert.Null(root.Attribute(XName.Get("Class", "http://schemas.microsoft.com/winfx/2006/xaml")));
        Assert.DoesNotContain("OtroFabricante", info.Xaml);
        Assert.DoesNotContain("expression/blend", info.Xaml);
        Assert.Single(root.Descendants(XName.Get("TextBlockDesign", compat)));
        Assert.Single(root.Descendants(XName.Get("DoubleReverseConverter", compat)));
        Assert.Single(root.Descendants(XName.Get("Double", "clr-namespace:System;assembly=mscorlib")));
        // The missing picture is reported and left out; the one beside the title stays.
        Assert.Equal(["falta.png"], info.MissingFiles);
        // Only logo.png remains as a Source value; the missing image loses its Source.
        Assert.Equal(["logo.png"], root.Descendants().Attributes("Source").Select(a => a.Value));
        Assert.Equal(["Fuente Rara"], info.Fonts);
        // TransitionIn and TransitionOut become the in and out storyboards and Brillo loops
        // through RepeatBehavior Forever; Cambio fits none of these and is listed nowhere.
        Assert.Equal(("TransitionIn", "TransitionOut"), (info.InStoryboard, info.OutStoryboard));
        Assert.Equal(["Brillo"], info.LoopStoryboards);
        // Inline text keeps the space before the bold word, not those around the line break.
        Assert.Equal([("Titular", "Text", "Último momento"), ("Foto", "Image", ""), ("Nombre", "Text", "Hola mundo\nsegunda línea")],
            info.Fields.Select(f => (f.Key, f.Kind, f.Default)));
    }

    [Fact]
    public void UnusableTitlesAreRefused()
    {
        // Inside the body's Grid this leaves an element unclosed, so the file is not well-formed
        // XML.
        Assert.Throws<VmixXamlException>(() => VmixXamlSanitizer.Prepare(Title("<Grid>")));
        // A class of the other maker that ZenvaTec has no stand-in for.
        Assert.Throws<VmixXamlException>(() => VmixXamlSanitizer.Prepare(Title("<v:Marquesina/>")));
    }
}
