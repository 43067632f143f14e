using System.Collections.Generic;
using System.Linq;
using ZalveRix.Core.RoomExposure;

namespace ZalveRix.Core.DuctLines {
  // What a project has already told the tool: which layers its ducts are on and whether
  // flex is allowed. Kept in the drawing, so the next project opens with these answers
  // already there.
  public sealed class DuctSetup {
    const string Header = "setwise-duct 1";
    const string NoFlexLine = "noflex=1";

    // The ticked duct layers, exactly as written in the drawing; null means the project
    // has never been asked, so the tool lists the layers it thinks are ducts.
    public List<string> Layers { get; set; }
    public bool NoFlex { get; set; }

    public List<string> LayersOrGuess(IEnumerable<string> drawingLayers) {
      return Layers ?? DuctLayers.Guess(drawingLayers);
    }

    public string ToText() {
      // A project never asked writes nothing. FromText reads empty text, or text without the
      // header, back as null Layers, so the project stays unasked.
      if (Layers == null) return string.Empty;
      var lines = new List<string> { Header };
      if (NoFlex) lines.Add(NoFlexLine);
      lines.AddRange(WallLayers.Clean(Layers));
      return string.Join("\n", lines);
    }

    public static DuctSetup FromText(string text) {
      var lines = (text ?? string.Empty).Replace("\r", string.Empty).Split('\n');
      if (lines.Length == 0 || lines[0].Trim() != Header) return new DuctSetup();
      var body = lines.Skip(1).Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
      // Lines with '=' hold settings such as noflex=1, so a layer name containing '=' is not read
      // back as a layer.
      return new DuctSetup {
        NoFlex = body.Any(l => string.Equals(l, NoFlexLine, System.StringComparison.OrdinalIgnoreCase)),
        Layers = WallLayers.Clean(body.Where(l => l.IndexOf('=') < 0)),
      };
    }

    public void Add(string layer) {
      // Works on a copy, so the old list is never changed in place. An unasked project starts from
      // no layers, not from the guess.
      var layers = new List<string>(Layers ?? new List<string>());
      layers.Add(WallLayers.BaseName(layer));
      Layers = WallLayers.Clean(layers);
    }

    public void Set(string layer, bool on) {
      string clean = WallLayers.BaseName(layer);
      // The layer is dropped case-insensitively before being added back, so ticking it twice never
      // makes a duplicate.
      var layers = (Layers ?? new List<string>()).Where(w => !string.Equals(w, clean, System.StringComparison.OrdinalIgnoreCase)).ToList();
      if (on) layers.Add(clean);
      Layers = WallLayers.Clean(layers);
    }
  }
}
