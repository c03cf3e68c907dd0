/*
 * Holds installer selections: feature flags keyed by exact, case-sensitive name, plus two shortcut
 * options enabled by default.
 */
using System;
using System.Collections.Generic;

namespace RentaVo.App.Install;

public sealed class InstallChoices
{
    public IDictionary<string, bool> Features { get; set; } = new Dictionary<string, bool>(StringComparer.Ordinal);
    public bool StartMenuShortcut { get; set; } = true;
    public bool DesktopShortcut { get; set; } = true;
}
