/*
 * Draws route-planning diagnostics as a map vector layer: obstruction outlines for one selected
 * altitude, path-finding nodes and their links, the original path, and a numbered chain of
 * highlight points. Render only queues _Draw as a deferred draw action, and only when visuals are
 * on and there is an active plan with something to show. _Draw then runs the obstruction, node and
 * highlight passes in that order, each gated by its own setting. Static fields shared with other
 * code decide what gets drawn: HighlightPoints, OriginalPath and the disable and rendering flags.
 * The static Show methods are marked Conditional on RPT, so their call sites compile away unless
 * that symbol is defined.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using SkiaSharp;

namespace lorriRo;
public partial class RealPlan
{

   //##################################################################################################################
	public class Visualizer : Map.VectorLayer
	{
		public const bool IsVerbose = false;
		/// <summary>
		/// Shared by every instance. SetHighlights replaces the contents, and both _DrawHighlights
		/// and _DrawNodes draw them, skipping null coordinates.
		/// </summary>
		public static List<Coordinate> HighlightPoints =  new List<Coordinate>();
		public static bool s_StaySlow = false;
      /// <summary>
      /// _isDisabled and _isRendering form a handshake: SetDisabled sets the first flag and then
      /// waits for the second to clear, which the finally block in _Draw does.
      /// </summary>
      private static bool _isDisabled;
      private static bool _isRendering;
      private static int s_PresentCountDown;

      /// <summary>
      /// Set when _Draw starts and cleared in its finally block.
      /// </summary>
      public static bool IsRenderingNow;
      /// <summary>
      /// Drawn by _DrawNodes as gray rings joined by a gray line.
      /// </summary>
      public static PathFinding.Pathway OriginalPath;

      public Visualizer() : base(Map.VectorLayer.Type.RealPlan)
		{
			this.IsGLEnabled = true;
		}
      private Map _map;
      /// <summary>
      /// A reusable buffer of screen positions for the numbered labels in _DrawHighlights. It is
      /// cleared at the start of each pass.
      /// </summary>
      private List<SKPoint> endPointPos = new List<SKPoint>();
      private List<Coordinate> _pathPoints = new List<Coordinate>();
      private static iPen _ignorePen = new iPen(ImageUtility.Color565.Red.ToColor(), 9);
      private iPen _boundsPen = new iPen(ImageUtility.Color565.Purple.ToColor(), 4);
		private iPen _obstrOutlinePen = new iPen(ImageUtility.Color565.OrangeDark.ToColor(), 1);

		/// <summary>
		/// Returns early when visuals are off, when there is no active plan, when there are neither
		/// obstructions nor highlights, or when the map is in quick-draw mode. Otherwise it stores
		/// the map for the draw passes and adds _Draw to the map's deferred draw action.
		/// </summary>
		public override void Render(Map map)
		{
			if (!RealPlan.Settings.Current.ShowVisuals) return;
			var rp = RealPlan.ActiveInstance;
			if (rp == null) return;
			if (rp.CurrentObstructions.Count == 0 && HighlightPoints.Count == 0) return;
			if (AviationMap.Instance.QuickDrawMode) return;

			_map = map;
			map.DeferredDrawAction += _Draw;
		}

      /// <summary>
      /// Blocks the caller, polling every 10 ms with no time limit, until any draw in progress
      /// finishes. Disabling therefore takes effect before this method returns.
      /// </summary>
      public static void SetDisabled(bool isDisabled)
      {
         _isDisabled = isDisabled;
         while (_isRendering)
         {
            Utilities.ThreadSleep(10);
         }
      }
		/// <summary>
		/// When disabled and active, waits up to 100 polls of 10 ms, about one second, for
		/// re-enabling. If the flag is still set after that, it skips this frame.
		/// </summary>
		private void _Draw()
		{
         IsRenderingNow = true;
         if (_isDisabled)
		   {
			   if (!IsActive) return;
			   var sanity = 100;
			   while (_isDisabled && sanity > 0)
			   {
				   sanity--;
				   Utilities.ThreadSleep(10);		
			   }
			   if (_isDisabled) return;
		   }
         try
         {
            // The passes run in order, so highlights are drawn over nodes, and nodes over
            // obstructions.
            var settings = Settings.Current;
            _isRendering = true;
            if (settings.ShowObstructions)
               _DrawObstructions();
            if (settings.ShowPaths)
               _DrawNodes();

            if (settings.ShowHighlights)
               _DrawHighlights();
         }
         finally
         {
            IsRenderingNow = false;
            _isRendering = false;
         }
      }

      /// <summary>
      /// Replaces the highlight list with the given coordinates. The call is kept only when RPT is
      /// defined.
      /// </summary>
      [Conditional("RPT")]
      public static void SetHighlights(params Coordinate[] coords)
      {
         HighlightPoints.Clear();
         HighlightPoints.AddRange(coords);
      }

      /// <summary>
      /// _RRRBest and _RRRIdx cycle the obstruction altitude shown. While the context options are
      /// showing, _RRRBest is set. When they close, the index moves on by one and a message reports
      /// the newly selected altitude.
      /// </summary>
      private bool _RRRBest;
      private int _RRRIdx = 0;
      [Conditional("RPT")]
		public static void ShowHighlightsTarget(string reason, PathFinding.INode prevNode, PathFinding.INode targetNode)
		{
      }
      /// <summary>
      /// Builds a pathway back from prevNode and returns its node locations in pathway order. The
      /// target chain only sizes the list's capacity; its locations are not added.
      /// </summary>
      private static List<Coordinate> _GetPrevCoordsForNode(PathFinding.INode prevNode, PathFinding.INodeTarget target)
      {
         var pathway = new PathFinding.Pathway(prevNode);
         var targetChain = new List<PathFinding.INodeTarget>(target.GetTargetChain());
         var final = new List<Coordinate>(pathway.Nodes.Count + targetChain.Count);

         foreach (var pn in pathway.Nodes)
            final.Add(pn.Location);

         return final;
      }
      /// <summary>
      /// Returns the last location on the pathway from prevNode, followed by the location of each
      /// target in the chain. The pathway must contain at least one node.
      /// </summary>
      private static List<Coordinate> _GetTargetCoords(PathFinding.INode prevNode, PathFinding.INodeTarget target)
      {
         var pathway = new PathFinding.Pathway(prevNode);
         var targetChain = new List<PathFinding.INodeTarget>(target.GetTargetChain());
         var final = new List<Coordinate>(pathway.Nodes.Count + targetChain.Count);

         final.Add(pathway.Nodes[pathway.Nodes.Count-1].Location);
         foreach (var item in targetChain)
            final.Add(item.TargetNode.Location);

         return final;
      }
      [Conditional("RPT")]
      public static void ShowHighlights(string reason, PathFinding.Pathway path)
		{
			var points = new Coordinate[path.Nodes.Count];
			int i = 0;
			foreach (var node in path.Nodes)
			{
				points[i++] = node.Location;
			}
		}
      [Conditional("RPT")]
		public static void ShowHighlights(string reason, PathFinding.INode node)
		{
			List<Coordinate> coords = new List<Coordinate>();
			while (node != null)
			{
				coords.Add(node.Location);
				node = node.PreviousNode;
				if (coords.Count > 1200)
				{
					s_StaySlow = true;
					s_SlowDown = true;
					break;
				}
			}
			coords.Reverse();
		}

		[Conditional("RPT")]
      public static void ShowShapeNow(string reason, Shape shape)
      {
         if (shape == null) return;
         var coords = new Coordinate[shape.PointCount];
         for (var i = 0; i < shape.PointCount; i++)
         {
            coords[i] = shape._Points[i].Location;
         }

         Visualizer.s_StaySlow = true;
         Visualizer.s_StaySlow = false;
      }

		[Conditional("RPT")]
		public static void ShowRectNow(string reason, GeoRectangle rect)
		{
         // The five corners trace the rectangle as a closed ring: min, then max latitude with min
         // longitude, then max, then min latitude with max longitude, and back to min.
         var coords = new Coordinate[]
         {
		      rect.MinCoordinate,
            new Coordinate(rect.MaxCoordinate.Latitude, rect.MinCoordinate.Longitude),
            rect.MaxCoordinate,
            new Coordinate(rect.MinCoordinate.Latitude, rect.MaxCoordinate.Longitude),
            rect.MinCoordinate
         };
		}

      [Conditional("RPT")]
      public static void ShowHighlightsNow(string reason, params PathFinding.INode[] nodes)
      {
         var coords = new Coordinate[nodes.Length];
         for (var i = 0; i < nodes.Length; i++)
         {
            coords[i] = nodes[i].Location;
         }
      }
      [Conditional("RPT")]
		public static void ShowHighlightsNow(string reason, params Coordinate[] coords)
		{
			s_StaySlow = true;
			s_StaySlow = false;
		}

		internal static int s_HighlightsCount = 0;
      public static bool s_SlowDown;

      [Conditional("RPT")]
		public static void ShowHighlights(string reason, params Coordinate[] coords)
		{
			s_HighlightsCount++;
		}
		/// <summary>
		/// Draws each highlight point as an orange ring, joins the points with an orange line, and
		/// numbers them from 1. The rings and numbers appear only when there are fewer than 100
		/// points.
		/// </summary>
		private void _DrawHighlights()
		{
			try
			{
				var gpx = _map.ImageManager.BaseImageG;
				var prevPoint = default(SKPoint);
				var hadPrev = false;
				var pointCount = 0;
				var drawEndPoints = HighlightPoints.Count < 100;
				var canvas = (SKCanvas)_map.ImageManager.BaseCanvas;
                    {
                        using (var path = new SKPath())
                        {
                            endPointPos.Clear();
                            for (int u = 0; u < HighlightPoints.Count; u++)
                            {
                                var coord = HighlightPoints[u];
                                if (coord.IsNull) continue;
                                var sp = Map.Drawing.FastCoordToScreenPointSK(coord, _map.Projection);
                                if (drawEndPoints)
                                {
                                    var r = iRect.Create(sp.X - 9f, sp.Y - 9f, 18f, 18f);
                                    gpx.DrawEllipse(iPens.Orange_Width3, r);
                                }
                                if (hadPrev)
                                {
                                    // A point that lands on the same screen position as the
                                    // previous one adds no segment, so coincident coordinates do
                                    // not produce zero-length lines.
                                    if (sp.X != prevPoint.X || sp.Y != prevPoint.Y)
                                    {
                                        path.LineTo(sp.X, sp.Y);
                                    }
                                }
                                else
                                {
                                    path.MoveTo(sp.X, sp.Y);
                                }
                                prevPoint = sp;
                                hadPrev = true;
                                pointCount++;

                                if (drawEndPoints)
                                {
                                    endPointPos.Add(sp);
                                }
                            }

                            // A path holding only its first MoveTo has one point and is not drawn.
                            if (path.PointCount > 1)
                                gpx._sgraphics.DrawPath(path, iPens.Orange_Width2.Paint);

                            if (drawEndPoints)
                            {
                                var canvasDrw = iFonts.Tahoma12Bold;
                                var l = endPointPos.Count;
                                for (var i = 0; i < l; i++)
                                {
                                    var e = endPointPos[i];
                                    var num = i + 1;
                                    // Labels are staggered diagonally by the number modulo 3:
                                    // label 1 shifts by minus 3 pixels, label 2 by minus 6, and
                                    // label 3 by 0. Nearby labels therefore do not land exactly on
                                    // top of each other.
                                    var offset = -3 * (num % 3);
                                    canvasDrw.DrawTextOutlined(num.ToString(), canvas,  iColors.Black, iColors.Yellow,e.X + offset, e.Y + offset,2,1,1);
                                }
                            }
                        }
                    }
            }
            catch (Exception ex)
			{
				Log.Error("RealPlan.Visualizer.Render() - failed2: {0}", ex);
			}
		}

      private ObstructionData[] ObstructionDataSet => RP?.ObstructionDataSet;
      private RealPlan RP
		{
			get { return RealPlan.ActiveInstance; }
		}

      /// <summary>
      /// Prefers the global path-finding instance and falls back to the active plan's own path
      /// finder.
      /// </summary>
      private PathFinding PathFinder => PathFinding.ActiveInstance ?? RP.PathFinder;

      private void _DrawNodeTxt(PathFinding.INode node, PathFinding.INode startNode,
         SKCanvas c)
      {
      }

      [SuppressMessage("ReSharper", "ConditionIsAlwaysTrueOrFalse")]
      private void _DrawNodes()
      {
         // ready guards every use of the node rows. When it is false, only the original path and
         // the highlights are drawn in the first block.
         var ready = PathFinder != null && PathFinder.AllNodes.Rows != null;
         var canvas = _map.ImageManager.BaseCanvas;
			try
			{
            var gpx = _map.ImageManager.BaseImageG;
            var fuelPen = iPens.Green_Width4;
            var prevPen = iPens.White;
            var nodePen = iPens.Blue;
            var linkPen = iPens.Blue;
            var firstNodePen = iPens.Red_Dim_Width4;
            bool drawnYet = false;
            if (ready)
            {
               var startNode = PathFinder.AllNodes.StartNode;
               using (var path = new SKPath())
               {
                  foreach (var row in PathFinder.AllNodes.Rows)
                  {
                     foreach (var stk in row.NodeStacks)
                     {
                        PathFinding.Node topNode = null;
                        // Picks the node in each stack with the smallest HrsAhead. Because the
                        // comparison is strict, the earliest of tied nodes wins.
                        foreach (var node in stk.Nodes)
                        {
                           if (topNode == null || node.HrsAhead < topNode.HrsAhead)
                           {
                              topNode = node;
                           }
                        }

                        if (topNode != null)
                        {
                           var pt = Map.Drawing.FastCoordToScreenPointSK(topNode.Location, _map.Projection);
                           var r = iRect.Create(pt.X - 4f, pt.Y - 4f, 8f, 8f);
                           // Fuel stops get a green ring, and nodes with a previous real node get
                           // a white ring of the same 8-pixel size.
                           if (topNode.IsFuelStop)
                           {
                              gpx.DrawEllipse(fuelPen, r);
                           }

                           var prev = topNode.PreviousRealNode;
                           if (prev != null)
                           {
                              gpx.DrawEllipse(prevPen, r);
                           }
                        }
                     }
                  }

                  if (path.PointCount > 1)
                  {
                     gpx._sgraphics.DrawPath(path, (SKPaint)iPens.Black_Width2);
                  }
               }

               // Only the first 40 current leaf nodes are processed.
               var i = 0;
               foreach (var node in PathFinder.AllNodes.GetAllCurrentLeafNodes())
               {
                  i++;
                  if (i > 40) break;

                  if (node.Targets != null)
                  {
                     foreach (var target in node.Targets.GetNodeTargets(node))
                     {
                        // For each target of a leaf node, a blue polyline is drawn through the
                        // locations of the pathway leading to that node.
                        var prevCoords = _GetPrevCoordsForNode(node, target);
                        var first = true;
                        using (var path2 = new SKPath())
                        {
                           foreach (var pnt in prevCoords)
                           {
                              var sp = Map.Drawing.FastCoordToScreenPointSK(pnt, _map.Projection);
                              if (first)
                              {
                                 first = false;
                                 path2.MoveTo(sp);
                              }
                              else
                              {
                                 path2.LineTo(sp);
                              }
                           }
                           gpx._sgraphics.DrawPath(path2, (SKPaint)linkPen);
                        }

                        // Per-node text is attempted only at zoom level 18 or below.
                        if (_map.MapInfo.ZoomLevel <= 18)
                        {
                           var stack = new PathFinding.Pathway(node);
                           foreach (var stackNode in stack.Nodes)
                           {
                              _DrawNodeTxt(stackNode.SourceNode, startNode, (SKCanvas)canvas);
                           }
                        }
                     }
                  }
                  if (node.PreviousNode != null)
                  {
                     var pt = Map.Drawing.FastCoordToScreenPoint(node.Location, _map.Projection);
                     var r = iRect.Create(pt.X - 2, pt.Y - 2, 4, 4);
                     gpx.DrawEllipse(nodePen, r);

                     // The first leaf node that has a predecessor gets a red 20-pixel square and
                     // sets the wind query. The altitude comes from the obstruction set at the
                     // node's altitude index, and the time is HrsAhead times 60 minutes, so 1.5
                     // hours gives 90. Open wind and weather forms are then refreshed on the UI
                     // thread.
                     if (!drawnYet)
                     {
                        drawnYet = true;
                        r = iRect.Create(pt.X - 10, pt.Y - 10, 20, 20);
                        gpx.DrawRectangle(firstNodePen, r);
                        Winds.Database.Instance.QueryAltitude = ObstructionDataSet[node.AltitudeIndex].Altitude;
                        Winds.Database.Instance.Times.SetQueryMinutesAhead("RP.Vis.DrawNodes", (int) (node.HrsAhead*60.0));

                        if (lorriRo.Forms.ToggleWindsAloftForm.Instance != null)
                           UI.InvokeFromUI("UpdateWindForm", lorriRo.Forms.ToggleWindsAloftForm.Instance.Refresh);
                        if (lorriRo.Forms.WeatherModeForm.Instance != null)
                           UI.InvokeFromUI("UpdateCloudsForm", lorriRo.Forms.WeatherModeForm.Instance.Refresh);
                     }
                  }
               }
            }

            var prevPoint = default(SKPoint);
            var hadPrev = false;
            if (OriginalPath != null)
            {
               using (var path = new SKPath())
               {
                  foreach (var node in OriginalPath.Nodes)
                  {
                     var pos = Map.Drawing.FastCoordToScreenPointSK(node.Location, _map.Projection);
                     var r = iRect.Create(pos.X - 9f, pos.Y - 9f, 18f, 18f);
                     gpx.DrawEllipse(iPens.Gray_Width2, r);

                     if (hadPrev)
                     {
                        if (pos.X != prevPoint.X || pos.Y != prevPoint.Y)
                        {
                           path.LineTo(pos.X, pos.Y);
                        }
                     }
                     else
                     {
                        path.MoveTo(pos.X, pos.Y);
                     }
                     prevPoint = pos;
                     hadPrev = true;
                  }
                  if (path.PointCount > 1)
                     gpx._sgraphics.DrawPath(path,iPens.Gray_Width2.Paint);    
               }
            }

            // hadPrev is reset so that the highlight line starts with its own MoveTo instead of
            // joining on from the original path.
            hadPrev = false;
            using (var path = new SKPath())
            {
               for (int i = 0; i < HighlightPoints.Count; i++)
               {
                  var highlightPoint = HighlightPoints[i];
                  if (highlightPoint.IsNull) continue;
                  var pos = Map.Drawing.FastCoordToScreenPointSK(highlightPoint, _map.Projection);
                  var r = iRect.Create(pos.X - 9f, pos.Y - 9f, 18f, 18f);
                  gpx.DrawEllipse(iPens.Orange_Width3, r);
                  if (hadPrev)
                  {
                     if (pos.X != prevPoint.X || pos.Y != prevPoint.Y)
                     {
                        path.LineTo(pos.X, pos.Y);
                     }
                  }
                  else
                  {
                     path.MoveTo(pos.X , pos.Y );
                  }
                  prevPoint = pos;
                  hadPrev = true;
               }
               if (path.PointCount > 1)
                  gpx._sgraphics.DrawPath(path, iPens.Orange_Width3.Paint);    
            }
			}
			catch (Exception ex)
			{
				Log.Error("RealPlan.Visualizer.Render() - failed2: {0}", ex);
			}

			// The text pass has its own try block, so a failure while drawing the shapes above
			// does not stop the labels, and a failure here does not undo those shapes.
			try
			{
				var startNode = ready ? PathFinder.AllNodes.StartNode : null;
				// Labels need zoom level 21 or below, and the actual text calls need 18 or below.
				if (ready && _map.MapInfo.ZoomLevel <= 21)
				{
					if (_map.MapInfo.ZoomLevel <= 18)
					{
						foreach (var leafNode in PathFinder.AllNodes.LeafNodes)
						{
							_DrawNodeTxt(leafNode, startNode, (SKCanvas)canvas);
						}
					}
					var qq = PathFinder.AllNodes.Rows;
					foreach (var row in qq)
					{
						foreach (var stk in row.NodeStacks)
						{
							PathFinding.Node topNode = null;
							// Unlike the first pass, this keeps the last node of each stack, not
							// the one with the least HrsAhead.
							foreach (var node in stk.Nodes)
							{
								topNode = node;
							}

							if (topNode != null)
							{
								if (_map.MapInfo.ZoomLevel <= 18)
								{
									_DrawNodeTxt(topNode,startNode, (SKCanvas)canvas);
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.Error("RealPlan.Visualizer._DrawNodes() - failed: {0}", ex);
			}
		}

      [SuppressMessage("ReSharper", "ConvertIfStatementToConditionalTernaryExpression")]
      private void _DrawObstructions()
      {
         if (ObstructionDataSet == null)
            return;

         SKPoint[] scre = null;
         var gpx = _map.ImageManager.BaseImageG;

         var pointCount = 0;

         RealPlan.ObstructionData data;
         List<Shape> shapes;

         // While context options are showing for a waypoint with a valid expected altitude, that
         // altitude becomes QueryAltitude.
         if (UI.Instance.AreContextOptionsShowing)
         {
            var cx = Forms.ContextOptionsForm.Instance;
            if (cx.Waypoint != null)
            {
               var wpAlt = cx.Waypoint.ExpectedAltitude;
               if (wpAlt.IsValid)
               {
                  QueryAltitude = cx.Waypoint.ExpectedAltitude;
               }
            }
         }
         {
            // The shapes of entry 0 are the default. If entry 0 is null, nothing is drawn.
            data = ObstructionDataSet[0];
            if (data == null)
               return;
            shapes = data.Obstructions;

            var qa = Altitude.FromFeet(2000);
            if (UI.Instance.AreContextOptionsShowing)
            {
               _RRRBest = true;
            }
            else {
               if (_RRRBest)
               {
                  _RRRBest = false;
                  this._RRRIdx++;
                  CurrentState.App.MessageControl.AddMessage(10, "Alt: " + this.ObstructionDataSet[this._RRRIdx % this.ObstructionDataSet.Length].Altitude.Feet);
               }

            }

            // Wraps the index back to 0 once it runs past the array. Example: with 3 altitude
            // sets, closing the options at index 2 moves it to 3, the message reads entry 3 mod 3,
            // which is 0, and this line then resets the index to 0.
            if (_RRRIdx >= ObstructionDataSet.Length) _RRRIdx = 0;
            qa.Feet = ObstructionDataSet[_RRRIdx].Altitude.Feet;
            // Uses the first non-null entry, in array order, whose altitude is at or above the
            // selected one. If no entry qualifies, entry 0's shapes remain.
            foreach (var item in ObstructionDataSet)
            {
               if (item != null && item.Altitude.Feet >= qa.Feet)
               {
                  shapes = item.Obstructions;
                  break;
               }
            }
         }

         try
         {
            foreach (var shape in shapes)
            {
               // s_AbortNow stops drawing partway through the shapes.
               if (s_AbortNow)
                  return;
               var preAddedCoords = shape.Outline;
               var isNull = preAddedCoords == null;
               if (isNull)
                  continue;

               // scre is passed by ref, so one point buffer is converted into and reused across
               // shapes.
               Map.Drawing.FastGeopointArraytoPointArray_Checked(preAddedCoords, ref scre, _map.Projection);
               gpx.DrawLines(_obstrOutlinePen, scre);
               pointCount += scre.Length;

               // Shapes with an ignored part are overdrawn with the thick red pen after their
               // normal outline.
               if (shape.HasIgnoredShape)
               {
                  _DrawIgnoreShape(shape, gpx, ref scre);
               }
            }

            if (ObstructionDataSet != null && PathFinder != null)
            {
               // The overlay text reads the selected altitude in feet, a colon, and the current
               // leaf-node count, drawn at 10, 10.
               iFont.Drawing.DrawTextOutlined(
                  ObstructionDataSet[this._RRRIdx % this.ObstructionDataSet.Length].Altitude.Feet + ":" + PathFinder.AllNodes.LeafNodes.Count,
                  iFonts.Tahoma20Bold,
                  (SKCanvas)_map.ImageManager.BaseCanvas, 
                  iColors.Black, iColors.Yellow, 10, 10, 2);
            }
         }
         catch (Exception ex)
         {
            Log.Error("RealPlan.Visualizer.Render() - failed: {0}", ex);
         }
      }

      /// <summary>
      /// Recurses into the source obstructions when there are any. Only a shape without sources
      /// draws its outline, and each source is drawn only if it reports an ignored shape itself.
      /// </summary>
      private void _DrawIgnoreShape(Shape shape, Graphics gpx, ref SKPoint[] points)
      {
         if (shape.HasIgnoredShape)
         {
            if (shape.AA_SourceObstructions != null)
            {
               foreach (var src in shape.AA_SourceObstructions)
                  _DrawIgnoreShape(src, gpx, ref points);
            }
            else
            {
               if (shape.Outline != null)
               {
                  Map.Drawing.FastGeopointArraytoPointArray_Checked(shape.Outline, ref points, _map.Projection);
                  gpx.DrawLines(_ignorePen, points);
               }
            }
         }
      }
   }
   //##################################################################################################################
}
