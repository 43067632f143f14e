/*
 * Supplies the app's colours, fonts and small control factories. Two hex palettes, light and dark,
 * become frozen brushes. A third palette maps the same roles to Windows system brushes when High
 * Contrast is on. Every public brush getter checks High Contrast and the chosen palette each time
 * it is read, so brushes already handed out stay as they were. Styles loads an embedded XAML
 * dictionary once and fills its {{Key}} placeholders with the current palette's hex values.
 * SetDark swaps the palette and drops that cache so the next call reloads it.
 */
namespace ObveFen.App.Windows;

using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

/// <summary>Colours and type shared by the setup screens.</summary>
public static class Theme {
  /// <summary>
  /// Pairs a table of role names to hex values with the brushes built from it. The table stays
  /// available for filling XAML and for Hex lookups.
  /// </summary>
  sealed class Palette {
    public static readonly Palette Light=new(new Dictionary<string,string>{
      ["Bg"]="#FFFFFF",["Surface"]="#F2F8F5",["Surface2"]="#E3EFEA",["Field"]="#FFFFFF",
      ["Border"]="#D5E1DB",["BorderStrong"]="#6F8985",["Text"]="#0F2A2E",["Muted"]="#4F6466",
      ["Disabled"]="#728683",
      ["Primary"]="#1F7A6C",["OnPrimary"]="#FFFFFF",["Tint"]="#E4F5EE",["TintBorder"]="#B3DCCB",
      ["Hover"]="#ECF4F0",["Pressed"]="#DCEAE4",
      ["Accent"]="#FF6B4A",["AccentHover"]="#F0532F",["AccentPressed"]="#E64E2B",
      ["OnAccent"]="#2A0E06",["Focus"]="#C23A1E",
      ["Thumb"]="#B9CBC5",["ThumbHover"]="#6F8985",
      ["TipBg"]="#0F2A2E",["TipText"]="#E6F4EE",
      ["Good"]="#2E6B34",["Warning"]="#8A5A00",["Bad"]="#B3261E"});
    public static readonly Palette Dark=new(new Dictionary<string,string>{
      ["Bg"]="#0F2A2E",["Surface"]="#16383D",["Surface2"]="#1D444A",["Field"]="#0B2225",
      ["Border"]="#28545B",["BorderStrong"]="#6E9399",["Text"]="#E6F4EE",["Muted"]="#9DB8B2",
      ["Disabled"]="#86A09B",
      ["Primary"]="#5FD3B3",["OnPrimary"]="#0F2A2E",["Tint"]="#143F3F",["TintBorder"]="#2A6B66",
      ["Hover"]="#1A4146",["Pressed"]="#22505A",
      ["Accent"]="#FF6B4A",["AccentHover"]="#FF8A6F",["AccentPressed"]="#F0532F",
      ["OnAccent"]="#2A0E06",["Focus"]="#FF6B4A",
      ["Thumb"]="#3A6A70",["ThumbHover"]="#6E9399",
      ["TipBg"]="#0B2225",["TipText"]="#E6F4EE",
      ["Good"]="#8FDB9A",["Warning"]="#E3B341",["Bad"]="#F9A8A0"});
    // Forced colours (High Contrast): the system palette, so controls keyed off
    // these resolve to buttons, windows, highlight and grey text exactly.
    public static readonly Palette System=new(null!);

    /// <summary>
    /// Null only for the System palette, which is how Hex and Fill tell it apart.
    /// </summary>
    readonly Dictionary<string,string>? _values;

    /// <summary>
    /// With no table, every role comes from SystemColors and the constructor returns before any hex
    /// is parsed.
    /// </summary>
    Palette(Dictionary<string,string>? values){
      _values=values;
      if(values==null){
        Bg=SystemColors.WindowBrush;Surface=SystemColors.ControlBrush;Field=SystemColors.WindowBrush;
        Border=SystemColors.ControlDarkBrush;BorderStrong=SystemColors.WindowTextBrush;
        Text=SystemColors.WindowTextBrush;Muted=SystemColors.GrayTextBrush;
        Primary=SystemColors.HighlightBrush;OnPrimary=SystemColors.HighlightTextBrush;
        Tint=SystemColors.HighlightBrush;Hover=SystemColors.ControlLightBrush;Surface2=SystemColors.ControlDarkBrush;Focus=SystemColors.HighlightBrush;
        Good=SystemColors.WindowTextBrush;Warning=SystemColors.WindowTextBrush;Bad=SystemColors.WindowTextBrush;
        return;
      }
      // Adds the title bar close-button keys to the passed table itself when they are absent.
      // CloseHover follows Bad, with a white glyph, when Logic.TitleBar.CloseHoverUsesBad accepts
      // the Bad colour. Otherwise it uses the hover colour with the text colour.
      if(!values.ContainsKey("CloseHover")){
        var hot=Logic.TitleBar.CloseHoverUsesBad(values["Bad"]);
        values["CloseHover"]=hot?values["Bad"]:values["Hover"];
        values["CloseGlyph"]=hot?"#FFFFFF":values["Text"];
      }
      // Each lookup throws if its key is missing, so both hex tables must define all sixteen roles
      // read here.
      Bg=Make(values["Bg"]);Surface=Make(values["Surface"]);Field=Make(values["Field"]);
      Border=Make(values["Border"]);BorderStrong=Make(values["BorderStrong"]);
      Text=Make(values["Text"]);Muted=Make(values["Muted"]);
      Primary=Make(values["Primary"]);OnPrimary=Make(values["OnPrimary"]);
      Tint=Make(values["Tint"]);Hover=Make(values["Hover"]);Surface2=Make(values["Surface2"]);Focus=Make(values["Focus"]);
      Good=Make(values["Good"]);Warning=Make(values["Warning"]);Bad=Make(values["Bad"]);
    }

    public Brush Bg{get;}
    public Brush Surface{get;}
    public Brush Field{get;}
    public Brush Border{get;}
    public Brush BorderStrong{get;}
    public Brush Text{get;}
    public Brush Muted{get;}
    public Brush Primary{get;}
    public Brush OnPrimary{get;}
    public Brush Tint{get;}
    public Brush Hover{get;}
    public Brush Surface2{get;}
    public Brush Focus{get;}
    /// <summary>The colour value for <paramref name="key"/>, or null under High Contrast where there are none.</summary>
    public string? Hex(string key)=>_values!=null&&_values.TryGetValue(key,out var v)?v:null;
    public Brush Good{get;}
    public Brush Warning{get;}
    public Brush Bad{get;}

    public string Fill(string xaml){
      // Replaces each {{Key}} token with its hex value. Tokens with no matching key are left as
      // written, and with no table nothing changes.
      foreach(var pair in _values??new()){xaml=xaml.Replace("{{"+pair.Key+"}}",pair.Value);}
      return xaml;
    }

    /// <summary>
    /// Parses strings such as "#1F7A6C" and freezes the brush so one instance can be shared.
    /// </summary>
    static Brush Make(string hex)=>Frozen((Color)ColorConverter.ConvertFromString(hex)!);
  }

  /// <summary>
  /// Light until SetDark(true) is called.
  /// </summary>
  static Palette _palette=Palette.Light;

  public static bool Dark{get;private set;}
  public static bool HighContrast=>SystemParameters.HighContrast;
  public static void SetDark(bool dark){
    Dark=dark;
    _palette=dark?Palette.Dark:Palette.Light;
    // Clearing the loaded flag and the cache makes the next Styles call parse the XAML again with
    // the new palette's colours.
    _loaded=false;_styles=null;
  }
  /// <summary>
  /// High Contrast takes precedence over the light or dark choice on every read.
  /// </summary>
  static Palette P=>HighContrast?Palette.System:_palette;

  // Control brushes resolve dynamically, so the same style follows the system theme and High Contrast.
  public static Brush Accent=>P.Primary;
  public static Brush OnAccent=>P.OnPrimary;
  public static Brush Background=>P.Bg;
  public static Brush Surface=>P.Surface;
  public static Brush Field=>P.Field;
  public static Brush Divider=>P.Border;
  public static Brush BorderStrong=>P.BorderStrong;
  public static Brush Text=>P.Text;
  public static Brush Muted=>P.Muted;
  public static Brush Good=>P.Good;
  public static Brush Warning=>P.Warning;
  public static Brush Bad=>P.Bad;
  public static Brush Tint=>P.Tint;
  public static Brush Hover=>P.Hover;
  public static Brush Surface2=>P.Surface2;

  public static Brush Focus=>P.Focus;
  /// <summary>Mixes <paramref name="a"/> over <paramref name="b"/>; used to build tints without adding palette entries.</summary>
  internal static Color Mix(Color a,Color b,double amountOfA)=>Color.FromRgb(
    (byte)Math.Round(a.R*amountOfA+b.R*(1-amountOfA)),
    (byte)Math.Round(a.G*amountOfA+b.G*(1-amountOfA)),
    (byte)Math.Round(a.B*amountOfA+b.B*(1-amountOfA)));
  internal static Brush Frozen(Color color){var b=new SolidColorBrush(color);b.Freeze();return b;}
  /// <summary>
  /// Maps a status name to its brush. Any other key gets the accent colour.
  /// </summary>
  public static Brush ByKey(string key)=>key switch{"Good"=>Good,"Warning"=>Warning,"Bad"=>Bad,_=>Accent};
  /// <summary>
  /// Null under High Contrast, where there is no hex table.
  /// </summary>
  public static string? BorderHex=>HighContrast?null:P.Hex("Border");
  /// <summary>Close flips to Bad on hover only for palettes whose checks stay distinct there.</summary>
  public static bool CloseHoverUsesBad=>!HighContrast&&P.Hex("Bad") is {} bad&&Logic.TitleBar.CloseHoverUsesBad(bad);
  public const double FontSize=12.5;
  public static readonly FontFamily UiFont=new("Arial");
  public static readonly FontFamily MonoFont=new("Arial");

  /// <summary>Shared control styles, written once and used with or without the theme. Null under Windows High
  /// Contrast, which needs the system's control templates rather than ours.</summary>
  public static ResourceDictionary? Styles(){
    // Checked before the cache, so High Contrast never gets the themed dictionary, even if it was
    // loaded earlier.
    if(HighContrast)return null;
    // A missing or failed load is also cached, as null, so it is not retried until SetDark clears
    // the flag.
    if(_loaded)return _styles;
    _loaded=true;
    try{
      using var stream=typeof(Theme).Assembly.GetManifestResourceStream("ObveFen.Theme.xaml");
      if(stream==null)return null;
      using var reader=new StreamReader(stream);
      // Placeholders are filled from the selected palette before parsing, so the parsed XAML holds
      // the hex colours as literals.
      _styles=(ResourceDictionary)XamlReader.Parse(_palette.Fill(reader.ReadToEnd()));
    }catch(Exception ex)when(ex is XamlParseException or InvalidOperationException or IOException){_styles=null;}
    return _styles;
  }
  static ResourceDictionary? _styles;
  static bool _loaded;

  /// <summary>
  /// Colours are read once here, so a later SetDark or High Contrast change does not reach a window
  /// that is already themed.
  /// </summary>
  public static void Apply(Window window){
    window.Background=Background;
    window.Foreground=Text;
    window.FontFamily=UiFont;
    window.FontSize=FontSize;
    window.UseLayoutRounding=true;
    window.SnapsToDevicePixels=true;
    // Display text formatting, together with layout rounding and pixel snapping, keeps text and
    // one-pixel edges on device pixels.
    TextOptions.SetTextFormattingMode(window,TextFormattingMode.Display);
    var styles=Styles();
    if(styles!=null)window.Resources.MergedDictionaries.Add(styles);
  }

  public static Button Button(string text,bool primary=false){
    var b=new Button{Content=text,MinWidth=80,Height=32,FontSize=13,Padding=new Thickness(18,0,18,0),Margin=new Thickness(8,0,0,0)};
    if(primary){
      // When no style is loaded, for instance under High Contrast, a primary button is marked by
      // semibold text only.
      if(Styles()?["T.PrimaryButton"] is Style primaryStyle)b.Style=primaryStyle;
      else b.FontWeight=FontWeights.SemiBold;
    }
    return b;
  }

  /// <summary>Primary styling, or the default style otherwise.</summary>
  public static void SetPrimary(Button button,bool primary){
    if(primary){
      if(Styles()?["T.PrimaryButton"] is Style primaryStyle){button.Style=primaryStyle;return;}
    }
    // Clearing the local style returns the button to whatever implicit or default style applies.
    button.ClearValue(Control.StyleProperty);
  }


  /// <summary>Links, "Show details" and the close box: borderless, accent text.</summary>
  public static Button SmallButton(string text){
    var b=new Button{Content=text,MinWidth=0,HorizontalAlignment=HorizontalAlignment.Left};
    // Without the loaded style this is a plain button with tighter padding.
    if(Styles()?["T.SubtleButton"] is Style subtleStyle)b.Style=subtleStyle;
    else b.Padding=new Thickness(8,2,8,2);
    return b;
  }

  public static TextBlock Heading(string text,Brush? color=null)=>new(){
    Text=text,FontSize=18,FontWeight=FontWeights.SemiBold,Foreground=color??Text,
    TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,10)};

  public static TextBlock Paragraphs(string text,Brush? color=null)=>new(){
    Text=text,Foreground=color??Text,TextWrapping=TextWrapping.Wrap,LineHeight=19};

  /// <summary>Hint text: muted only. Reserve colour for status, so a hint never reads as a warning.</summary>
  public static TextBlock Hint(string text)=>new(){
    Text=text,Foreground=Muted,FontSize=12,LineHeight=17,
    TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,2,0,0)};

  /// <summary>
  /// The border is one pixel wide only under High Contrast. Otherwise the card stands out by its
  /// surface fill alone.
  /// </summary>
  public static Border Card(UIElement content)=>new(){
    Background=Surface,BorderBrush=Divider,BorderThickness=new Thickness(HighContrast?1:0),CornerRadius=new CornerRadius(10),
    Padding=new Thickness(16,12,16,14),Margin=new Thickness(0,0,0,12),Child=content};

  /// <summary>
  /// The background mixes 16% of the chip colour over the window background. For red (255,0,0) over
  /// white this gives (255,214,214). Under High Contrast, or when either brush is not solid, the
  /// plain background is used. Only under High Contrast is the one-pixel border drawn.
  /// </summary>
  public static Border Chip(string text,Brush color)=>new(){
    Background=color is SolidColorBrush accent&&!HighContrast&&Background is SolidColorBrush back
      ?Frozen(Mix(accent.Color,back.Color,0.16))
      :Background,
    BorderBrush=color,BorderThickness=new Thickness(HighContrast?1:0),CornerRadius=new CornerRadius(10),
    Padding=new Thickness(8,1,9,2),Margin=new Thickness(8,0,0,0),
    HorizontalAlignment=HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Center,
    Child=new TextBlock{Text=text,Foreground=color,FontWeight=FontWeights.SemiBold,FontSize=11}};
}
