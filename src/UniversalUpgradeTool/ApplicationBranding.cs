using System.Drawing;
using UniversalUpgradeTool.Properties;

public class ApplicationBranding
{
    public static ApplicationBranding Branding = new ApplicationBranding();

    public Color ColorBrand = Color.FromArgb(0, 84, 147);
    public Image Logo = Resources.SolrenorLogo;
    public Icon WindowIcon = SystemIcons.Application;
    public string StringCopyright = "Copyright (c) Solrenor Ltd.";
}
