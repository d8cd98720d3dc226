/*
 * Compile-only stand-in for the Lucide icon control of MahApps.Metro.IconPacks, for building the
 * desktop app off Windows: the control and the icon kinds the app names, with no drawing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/iconpacks", "MahApps.Metro.IconPacks")]

namespace MahApps.Metro.IconPacks;

public enum PackIconLucideKind
{
    CircleAlert,
    CircleArrowLeft,
    CircleCheck,
    CircleDashed,
    CircleX,
    Info,
    Loader,
    Pause,
    Play,
    TriangleAlert,
}

public class PackIconLucide : Control
{
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(PackIconLucideKind), typeof(PackIconLucide));

    public PackIconLucideKind Kind
    {
        get => (PackIconLucideKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }
}
