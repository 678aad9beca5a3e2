/*
 * A vector map layer for elevation highlights with an empty Render, plus a nested settings class
 * kept as one static instance and serializable to XML. Constructing the layer stores it in the
 * static Instance, and ShownOnMap combines the terrain setting with a forced-show flag.
 */
using System;
using SkiaSharp;
using static lorriRo.Map;
using System.Xml.Serialization;

namespace lorriRo.MapLayers
{
  public class ElevationHighlightsLayer : VectorLayer
  {
    internal ElevationHighlightsLayer(iBrush fillBrushWarn, iBrush fillBrushCritical, int mapWidth, int mapHeight)
      : base(VectorLayer.Type.ElevationHighlights)
    {
      // Each new layer replaces the previous one in Instance.
      Instance = this;
    }

    public override void Render(Map map)
    {
    }

    [XmlRoot("ElevationHighlights")]
    public class ElevationHighlightsSettings
    {
      public int RangeNM { get; set; } = 40000;
      public const int UnlimitedDistance = 40000;
      public Altitude InformBuffer = Altitude.FromFeet(800);
      public Altitude WarnBuffer = Altitude.FromFeet(300);

      private static ElevationHighlightsSettings s_Instance;

      public static ElevationHighlightsSettings SetInstance(ElevationHighlightsSettings settings)
      {
        // A null argument yields fresh defaults, with buffers of 800 and 300 feet.
        s_Instance = settings ?? new ElevationHighlightsSettings();
        return s_Instance;
      }

      public static ElevationHighlightsSettings Instance
      {
        get { return s_Instance; }
      }

      /// <summary>
      /// Mode is left out of XML, so deserialized settings start at Throb.
      /// </summary>
      [XmlIgnore]
      public HighlightMode Mode;

      public static HighlightMode[] Modes = new HighlightMode[] {
        HighlightMode.Throb, HighlightMode.Flash, HighlightMode.Solid
      };

      public static string[] ModeNames = new string[] {
        "Throb", "Flash", "Solid"
      };

      public string ModeName
      {
        get
        {
          // ModeNames follows the enum order, so Flash, value 1, maps to "Flash".
          return ModeNames[(int)Mode];
        }
      }

      public bool IsFlashing
      {
        // Throb and Flash both count as flashing.
        get { return Mode != HighlightMode.Solid; }
      }
    }

    public static bool IsShowForced = false;
    public static ElevationHighlightsLayer Instance { get; private set; }
    public static bool ShownOnMap { get { return CurrentState.Settings.ShowTerrainOnMap || IsShowForced; } }
    public enum HighlightMode
    {
      Throb, Flash, Solid
    }
  }
}
