/*
 * Shows a horizontal row of numbered steps, each a round marker holding a glyph drawn from text,
 * next to its label. The constructor builds every cell once and keeps its parts in a list.
 * SetCurrent then restyles all steps from one index, taking colours from Theme at the time it is
 * called.
 */
namespace ObveFen.App.Windows;

using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

/// <summary>The current step at a glance.</summary>
public sealed class StepGuide:Border {
  readonly List<(Border marker,Path glyph,TextBlock label)> _steps=new();

  public StepGuide(IReadOnlyList<string> steps){
    Background=Theme.Background;
    BorderBrush=Theme.Divider;
    BorderThickness=new Thickness(0,0,0,Theme.HighContrast?1:0);
    Padding=new Thickness(24,0,24,14);
    var row=new StackPanel{Orientation=Orientation.Horizontal};
    for(var i=0;i<steps.Count;i++){
      // A 24-pixel rule goes before every step except the first, so n steps get n-1 connectors.
      if(i>0)row.Children.Add(new Border{Width=24,Height=1,Background=Theme.Divider,Margin=new Thickness(8,0,8,0),VerticalAlignment=VerticalAlignment.Center});
      var glyph=new Path{HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center,Stretch=Stretch.None,UseLayoutRounding=false};
      var marker=new Border{Width=20,Height=20,CornerRadius=new CornerRadius(10),BorderThickness=new Thickness(1.5),Child=glyph,VerticalAlignment=VerticalAlignment.Center};
      var label=new TextBlock{Text=steps[i],Margin=new Thickness(6,0,0,0),VerticalAlignment=VerticalAlignment.Center};
      var cell=new StackPanel{Orientation=Orientation.Horizontal};
      cell.Children.Add(marker);cell.Children.Add(label);
      row.Children.Add(cell);
      _steps.Add((marker,glyph,label));
    }
    Child=row;
    SetCurrent(0);
  }

  static Geometry Glyph(string text){
    var ft=new FormattedText(text,System.Globalization.CultureInfo.InvariantCulture,FlowDirection.LeftToRight,new Typeface(Theme.UiFont,FontStyles.Normal,FontWeights.SemiBold,FontStretches.Normal),11,Brushes.Black,1);
    var geometry=ft.BuildGeometry(new Point(0,0));var box=geometry.Bounds;
    // Text with no ink, such as an empty string, has an empty bounding box and gives an empty
    // geometry.
    if(box.IsEmpty)return Geometry.Empty;
    // Moving the box's top-left corner to 0,0 removes the font's side bearing and ascent space, so
    // centring the Path centres the visible mark.
    geometry.Transform=new TranslateTransform(-box.X,-box.Y);geometry.Freeze();return geometry;
  }

  /// <summary>index == steps.Count means the run finished. <c>failed</c> marks it red instead.</summary>
  public void SetCurrent(int index,bool failed=false){
    for(var i=0;i<_steps.Count;i++){
      var (marker,glyph,label)=_steps[i];
      // A step is done when it lies before index. The last step also counts as done while it is
      // current, unless failed is set. With three steps, index 2 and index 3 both show all three
      // ticked.
      var done=i<index||(i==index&&index==_steps.Count-1&&!failed);
      var current=i==index;
      var ring=failed&&current?Theme.Bad:done?Theme.Good:current?Theme.Accent:Theme.BorderStrong;
      marker.BorderBrush=ring;
      marker.Background=done||current?ring:Brushes.Transparent;
      glyph.Fill=done||current?Theme.OnAccent:Theme.Muted;
      // Glyphs are picked in the same order as the colours: "!" for a failed current step, a tick
      // when done, otherwise the step number counted from one, so index 0 shows "1".
      glyph.Data=Glyph(failed&&current?"!":done?"✓":(i+1).ToString(CultureInfo.InvariantCulture));
      AutomationProperties.SetName(marker,done?$"Step {i+1}, done":$"Step {i+1}");
      label.Foreground=current?Theme.Text:Theme.Muted;
      label.FontWeight=current?FontWeights.SemiBold:FontWeights.Normal;
    }
  }
}
