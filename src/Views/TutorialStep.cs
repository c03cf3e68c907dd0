using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using RentaVo.Core;

namespace RentaVo.App.Views;

/// <summary>
/// Heading and body are fixed at construction; Number is optional and may be set afterwards, so it
/// stays null until assigned.
/// </summary>
public sealed class TutorialStep
{
    public TutorialStep(string heading, string body) { Heading = heading; Body = body; }
    public string? Number { get; set; }
    public string Heading { get; }
    public string Body { get; }
}

/// <summary>The page of the main window that a help topic can open.</summary>
public enum TutorialDestination { None, Convert, Upload }
