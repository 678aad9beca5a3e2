/*
 * Merges overlapping polygon outlines by stitching them together at shared vertices. StitchShapes
 * cleans every shape and then keeps pairing shapes through _StitchShape until a whole pass merges
 * nothing, replacing each merged pair with the result. For one pair, _StitchShape returns
 * containment cases directly. Otherwise it links nearby vertices of the two shapes as partners,
 * snaps vertices onto close edges, inserts linked vertices where edges cross and collapses short
 * edges. It then marks entries and exits and walks both outlines with _MergeShapes, switching
 * shapes at those marks. The steps share per-vertex links (SharedPoint, EntryPoint, ExitPoint) and
 * static fields such as S1, S2, Merged and Final, so they must run in that order on shapes that
 * ResetStitching has just cleared, while debug helpers draw the shapes into images.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ShapeIntersectionResult = lorriRo.RealPlan.Shape.ShapeIntersectionResult;

namespace lorriRo
{
    public partial class RealPlan
    {
        public static partial class Stitching
        {
            /// <summary>
            /// Draws one outline onto gpx as a closed polyline in the pen's colour. If asked, and
            /// if s has more than one point, it adds a short tick along each vertex normal, then
            /// marks the first coordinate with a black dot ringed in the pen. Each coordinate
            /// becomes a pixel point through _TranslateCoordToPoint with the same bitmap, origin,
            /// buffer and pixel scales, so shapes drawn with the same arguments line up on one
            /// image.
            /// </summary>
            private static void _DrawShape(Shape s, IEnumerable<Coordinate> coords,
                bool showNormals, Graphics gpx, iPen pen, Bitmap b,
                Coordinate minCoord, int buffer,
                float ltPixelsPerBU, float lgPixelsPerBU)
            {
                // Pixel points are kept in coordinate order; the normal pass below reads them by
                // vertex position, so it expects coords to list the same points, in the same
                // order, as s.Points.
                List<System.Drawing.Point> l = new List<System.Drawing.Point>();

                foreach (Coordinate c in coords)
                {
                    System.Drawing.Point p = _TranslateCoordToPoint(b,
                        c, minCoord, buffer,
                        ltPixelsPerBU, lgPixelsPerBU);
                    l.Add(p);
                }
                // Appending the first point again closes the ring for DrawLines. It also means
                // coords must yield at least one coordinate, because indexing an empty list
                // throws.
                l.Add(l[0]);

                gpx.DrawLines(pen.CurrentPen, l.ToArray(), false);

                if (showNormals)
                {
                    if (s != null && s.PointCount > 1)
                    {
                        // The tick length is 15 pixels plus the pen width, three pixels less for
                        // S2: with a 2-pixel pen, S1 ticks are 17 pixels and S2 ticks 14. The
                        // normals pen takes the shape's current colour so each tick matches its
                        // outline.
                        double pixelsToLine = 15F + pen.Width;
                        int pi = 0;
                        s_NormalsPen.DayPen.Color = pen.CurrentColor;
                        if (s == S2)
                        {
                            pixelsToLine += -3;
                        }
                        foreach (Vertex p2 in s.Points)
                        {
                            System.Drawing.Point p = l[pi++];
                            // The tick takes x from the sine and y from the negated cosine of the
                            // normal, since image y grows downward; a normal angle of zero
                            // therefore draws straight up the image.
                            int x2 = (int)(pixelsToLine
                                * p2.Normal.SinOf());
                            int y2 = -(int)(pixelsToLine
                                * p2.Normal.CosOf());
                            gpx.DrawLine(s_NormalsPen,
                                p.X, p.Y, p.X + x2, p.Y + y2);
                        }
                    }
                }

                // Mark starting point
                int diameter = 6;
                // Halving then doubling forces an even diameter so the circle sits evenly on the
                // point: 6 stays 6, while an odd 7 would become radius 3 and diameter 6.
                int radius = diameter / 2;
                diameter = radius * 2;
                // The marker goes on l[0], the first coordinate, so the image shows where the
                // vertex order begins.
                System.Drawing.Point op = l[0];
                gpx.FillEllipse(iBrushes.Black,
                    op.X - radius, op.Y - radius, diameter, diameter);
                gpx.DrawEllipse(pen, op.X - radius, op.Y - radius, diameter, diameter);
            }

            /// <summary>
            /// Walks s2 in vertex order and unlinks exits that are not followed by an entry. An
            /// exit stays pending until an entry clears it, and a second exit while one is pending
            /// unlinks the earlier one. After the walk, a still-pending exit is also unlinked when
            /// no entry was ever met while nothing was pending, which covers the surrounding case
            /// described below.
            /// </summary>
            private static void _FilterUnmatchedExits(
                Shape s1, Shape s2)
            {
                // lastExitPoint is the pending exit. firstExitPoint is assigned an entry vertex
                // met while no exit is pending and serves only as a flag that such an entry
                // exists.
                Vertex lastExitPoint = null;
                Vertex firstExitPoint = null;
                for (int pi = 0; pi < s2.PointCount; pi++)
                {
                    Vertex p = s2.Points[pi];
                    // The entry test runs before the exit test, so a vertex flagged as both first
                    // clears any pending exit and then becomes the new pending exit itself.
                    if (p.IsEntry)
                    {
                        if (lastExitPoint == null)
                        {
                            firstExitPoint = p;
                        }
                        else
                        {
                            //  Clear out the first exit, we must be going away from s1
                            lastExitPoint = null;
                        }
                    }

                    if (p.IsExit)
                    {
                        // Example: exits at 2 and 5 and an entry at 7. Reaching 5 unlinks the exit
                        // at 2; 5 stays pending until 7 clears it.
                        if (lastExitPoint != null)
                        {
                            _RemoveLastExitPoint(lastExitPoint);
                        }
                        lastExitPoint = p;
                    }
                }
                if (lastExitPoint != null
                    && firstExitPoint == null)
                {
                    //  The last point was an exit but no entries beginning were found.
                    //  This last part occurs when s2 surrounds s1.
                    //  We should remove this exit point.
                    //  If we don't, the merged result will contain
                    //  both s1 and s2.
                    _RemoveLastExitPoint(lastExitPoint);
                }
            }

            /// <summary>
            /// The partner's back-link must be cleared first: once lastExitPoint.ExitPoint is null
            /// the partner can no longer be reached from here. Both directions are cleared so
            /// neither vertex still points at the other.
            /// </summary>
            private static void _RemoveLastExitPoint(Vertex lastExitPoint)
            {
                lastExitPoint.ExitPoint.ExitPoint = null;
                lastExitPoint.ExitPoint = null;
            }

            /// <summary>
            /// Mirror of _FilterUnmatchedExits run on s1 from the last vertex to the first. Exits
            /// clear a pending entry, and a second entry while one is pending unlinks the pending
            /// one. A pending entry is also unlinked after the walk when no exit was met while
            /// nothing was pending.
            /// </summary>
            private static void _FilterUnmatchedEntries(
                Shape s1, Shape s2)
            {
                Vertex lastEntry = null;
                Vertex firstEntry = null;
                // Walking backwards, the pending entry always has the higher index, so an entry
                // unlinked on a repeat lies later in vertex order than the one that replaces it.
                for (int pi = s1.PointCount - 1; pi >= 0; pi--)
                {
                    Vertex p = s1.Points[pi];
                    if (p.IsExit)
                    {
                        if (lastEntry == null)
                        {
                            firstEntry = p;
                        }
                        else
                        {
                            lastEntry = null;
                        }
                    }

                    if (p.IsEntry)
                    {
                        if (lastEntry != null)
                        {
                            //  We have encountered redundant Entry points.
                            //  This condition occurs when s1 surrounds s2,
                            //  and we should remove the earlier entry to prevent
                            //  the merged algorithm from running away.
                            _RemoveLastEntryPoint(lastEntry);
                        }
                        lastEntry = p;
                    }
                }
                if (lastEntry != null
                    && firstEntry == null)
                {
                    //  The last point was an entry but no matching exit was found.
                    //  We should remove this entry point.
                    _RemoveLastEntryPoint(lastEntry);
                }
            }

            /// <summary>
            /// Same order as _RemoveLastExitPoint: the partner is reached through
            /// lastEntry.EntryPoint, so its link is cleared before lastEntry's own.
            /// </summary>
            private static void _RemoveLastEntryPoint(Vertex lastEntry)
            {
                lastEntry.EntryPoint.EntryPoint = null;
                lastEntry.EntryPoint = null;
            }

            /// <summary>
            /// Locate points that lie close to each other
            /// and join them as shared points
            /// </summary>
            /// <returns>The number of shared points.</returns>
            /// <param name="s1">S1.</param>
            /// <param name="s2">S2.</param>
            private static int _FindSharedPoints(
                Shape s1, Shape s2, int s1Index, int s2Index)
            {
                // Only pairs linked by this call are counted; vertices that were already shared
                // are skipped and add nothing.
                int sharedCount = 0;

                // The swap only changes these local references. It makes the outer loop walk the
                // shape with fewer points while the spatial query runs against the larger one.
                if (s1.PointCount > s2.PointCount)
                {
                    Shape tmp = s1;
                    s1 = s2;
                    s2 = tmp;
                }
                // The search box is latScale base units tall, and its width is divided by the
                // cosine of the centre latitude so it covers about the same ground distance in
                // both directions.
                double latScale = 2184;
                var centerLatitude = s1.Bounds.GetCenter().Latitude;
                // The longitude limit is latScale divided by the cosine of the centre latitude:
                // where that cosine is 0.5, queryLongDelta is 2184 / 0.5 = 4368 base units, while
                // the latitude limit stays 2184. One search size serves every point of s1.
                int queryLongDelta = (int)(latScale / centerLatitude.CosOf());
                var searchSize = Coordinate.FromBaseUnits((int)latScale, queryLongDelta);

                // s1 is walked from its last vertex to its first, so when a vertex of s2 is within
                // reach of several s1 vertices, the later-indexed one is tried first.
                for (int pi = s1.PointCount - 1; pi >= 0; pi--)
                {
                    Vertex p1 = s1.Points[pi];

                    GeoRectangle queryLocation =
                        GeoRectangle.FromCenterAndSize(p1.Location, searchSize);

                    foreach (Vertex p2 in s2.GetPoints(queryLocation))
                    {
                        // Each candidate is rechecked against the exact limits, inclusive at both
                        // ends: a latitude difference of exactly 2184 passes and 2185 is skipped,
                        // and the longitude test works the same way against queryLongDelta.
                        int vd = p2.Location.Latitude.BaseUnits
                            - p1.Location.Latitude.BaseUnits;
                        if (vd > (int)latScale || vd < -(int)latScale)
                        {
                            continue;
                        }
                        int hd = p2.Location.Longitude.BaseUnits
                            - p1.Location.Longitude.BaseUnits;
                        if (hd > queryLongDelta || hd < -queryLongDelta)
                        {
                            continue;
                        }

                        //  If they are close, we can join them,
                        //  PROVIDED that they are not already shared
                        if (p2.SharedPoint == null && p1.SharedPoint == null)
                        {
                            p2.SetSharedPoint(p1);
                            sharedCount++;
                        }
                    }
                }
                return sharedCount;
            }

            /// <summary>
            /// Uses a multiple of 1, so the threshold is BufferFt feet.
            /// </summary>
            public static int RemoveShortLines(Shape s)
            {
                return RemoveShortLines(s, 1);
            }

            /// <summary>
            /// Collapses each edge shorter than multiple times BufferFt feet by removing its start
            /// vertex and moving the following vertex to the edge's midpoint; with multiple 2, an
            /// edge of 1.5 times BufferFt is collapsed. Edges whose two ends are both shared are
            /// kept. Shapes of three or fewer points are left alone, and the loop stops once three
            /// remain, so a triangle is never reduced further. Returns the number of edges
            /// collapsed.
            /// </summary>
            public static int RemoveShortLines(Shape s, int multiple)
            {
                if (s.PointCount <= 3)
                {
                    return 0;
                }
                int queryThreshold = multiple * BufferFt;

                int changeCount = 0;
                // PointCount is read again on every pass because each collapse removes a vertex.
                for (int vi = 0; vi < s.PointCount; vi++)
                {
                    if (s.PointCount <= 3)
                    {
                        break;
                    }
                    Vertex a = s.Points[vi];
                    // The length tested is that of the edge from a to b, a's next vertex, which is
                    // the vertex that gets moved.
                    if (a.Length.Feet < queryThreshold)
                    {
                        Vertex b = a.Next;
                        // Moving either end of a shared-to-shared edge would pull a vertex off its
                        // partner's location, so such edges are skipped however short. A zero
                        // length here also saves an error image before skipping.
                        if (a.IsShared && b.IsShared)
                        {
                            if (a.Length.Feet == 0)
                            {
                                //  Something must have gone wrong before here.
                                //  We adjusted point locations so a and b
                                //  are duplicates, but they are not being merged in RemovePoint
                                _SaveToImage("ERROR");
                            }
                            //  Do not get closer than a shared points
                            continue;
                        }
                        // The midpoint is taken before a is removed. b.Index is read after
                        // RemovePoint, so it gives b's position in the shortened list.
                        Coordinate newPoint = Coordinate.Lerp(a.Location, b.Location, 0.5D);
                        s.RemovePoint(a.Index);
                        s.SetCoord(b.Index, newPoint);
                        // When only a was shared, its partner is relinked to b, so the pairing
                        // moves to the surviving vertex instead of vanishing with a.
                        if (a.IsShared && !b.IsShared)
                        {
                            a.SharedPoint.SetSharedPoint(b);
                        }
                        changeCount++;
                    }
                }
                return changeCount;
            }

            /// <summary>
            /// For every s1 vertex inside s2's bounds, takes the edge to its next vertex and
            /// searches s2 for unshared vertices close to that edge whose projection falls between
            /// the ends. A qualifying vertex is either linked to an edge end it lands on, or moved
            /// onto the edge (or kept in place) with a new s1 vertex inserted at the same spot and
            /// linked to it. The count includes every in-range hit, taken before the checks that
            /// may refuse the move.
            /// </summary>
            private static int _AttachClosePointsCollisions(Shape s1, Shape s2)
            {
                int collisionCount = 0;
                foreach (Vertex sp1 in s1.GetPoints(s2.Bounds))
                {
                    // pi tracks sp1's index and is shifted below when an insertion lands before
                    // sp1.
                    int pi = sp1.Index;
                    Vertex v2 = sp1.Next;
                    LineDistanceCalc dfl = sp1.GetLDC(v2);
                    GeoRectangle expand = GeoRectangle.FromTwoPointsPositive(sp1.Location, v2.Location);
                    if (IsDebugDrawing)
                    {
                        _DebugDraw(sp1.Location);
                    }
                    // The search box spans the two ends of the current s1 edge.
                    foreach (Vertex sp2 in s2.GetPoints(expand))
                    {
                        // Vertices of s2 that already have a partner are skipped so an existing
                        // link is never broken.
                        if (!sp2.IsShared
                            && dfl.IsCloseToLine(sp2.LocationD)
                            )
                        {
                            Vec2 intersection;
                            // dr is the position along the edge, 0 at sp1 and 1 at v2, and
                            // intersection is the point on the edge that sp2 may move to; values
                            // outside 0 to 1 fall beyond the ends and are ignored.
                            double dr = dfl.FindNormalizedDistanceFromStartLocation(sp2.LocationD, out intersection);
                            if (dr >= 0 && dr <= 1)
                            {
                                collisionCount++;
                                // The new s1 vertex is inserted at the index after sp1, between
                                // sp1 and its next vertex.
                                int adjnextIndex = s1.NextIndex(pi);
                                Coordinate coord = intersection.ToCoord();

                                Vertex dnext = sp2.Next;
                                bool okToMove = true;
                                // These guards apply only when sp2's next vertex was already
                                // modified and sp2's previous vertex is unshared; otherwise the
                                // move goes ahead.
                                if (dnext.WasModified && !sp2.Prev.IsShared)
                                {
                                    if (dnext.IsShared)
                                    {
                                        // If dnext is already paired with sp1 or with the vertex
                                        // after it, sp2 stays where it is.
                                        if (dnext.SharedPoint.Index == pi
                                            || dnext.SharedPoint.Index == adjnextIndex)
                                        {
                                            if (dnext.WasModified)
                                            {
                                                okToMove = false;
                                            }
                                        }
                                    }

                                    //  This is an important test. This point keeps on being
                                    //  move into the center of a line funneling (concave) segment,
                                    //  and reducing the area of the simple polygon.
                                    if (okToMove && sp2.IsConcave)
                                    {
                                        // Squared distances to the vertex after dnext are
                                        // compared: ds from the target coord, ms from dnext and os
                                        // from sp2's current spot. The move is refused when ds is
                                        // no more than ms and also less than os: ds 9, ms 16, os
                                        // 25 refuses, while ds 9, ms 4 lets it proceed.
                                        Vertex sp2next = dnext.Next;
                                        long ds = coord.FindDeltaSquared(sp2next.Location);
                                        long ms = dnext.Location.FindDeltaSquared(sp2next.Location);
                                        //  Check if we are slightly closer than the dnext
                                        if (ds <= ms)
                                        {
                                            long os = sp2.Location.FindDeltaSquared(sp2next.Location);
                                            if (ds < os)
                                            {
                                                okToMove = false;
                                            }
                                        }
                                    }
                                }
                                if (okToMove)
                                {
                                    // When the target lands exactly on an end of the edge, nothing
                                    // is inserted. sp2 is linked to sp1 if dr is within 1e-6 of
                                    // zero and to v2 otherwise, and the search moves on to the
                                    // next candidate.
                                    if (coord == sp1.Location || coord == sp1.Next.Location)
                                    {
                                        if (!sp2.IsShared)
                                        {
                                            Vertex moveTo = dr <= 1e-6 ? sp1 : v2;
                                            if (moveTo.IsShared)
                                            {
                                                sp2.SharedPoint = moveTo;
                                            }
                                            else
                                            {
                                                sp2.SetSharedPoint(moveTo);
                                            }
                                        }
                                        continue;
                                    }
                                    // The move is allowed only if the course from sp2 to the
                                    // target is within 90 degrees of sp2's normal; for example, a
                                    // normal of 10 and a course of 60 differ by 50, so sp2 moves.
                                    // Otherwise sp2 keeps its place and the new s1 vertex is put
                                    // there instead, so both vertices still share one location.
                                    var secondCourse = sp2.FindCourse(coord);
                                    var normalDiff = sp2.Normal - secondCourse;
                                    normalDiff.Normalize();
                                    if (Math.Abs(normalDiff.Degrees) <= 90)
                                    {
                                        s2.SetCoord(sp2.Index, coord);
                                    }
                                    else
                                    {
                                        coord = sp2.Location;
                                    }

                                    Vertex p3 = s1.InsertCoord(adjnextIndex, coord);
                                    sp2.SetSharedPoint(p3);
                                    // When sp1 is the last vertex, the next index wraps to 0 and
                                    // the insert lands before sp1, shifting it up by one. Stepping
                                    // pi forward keeps it on sp1: with five vertices and sp1 at 4,
                                    // the insert goes at 0 and sp1 moves to 5.
                                    if (adjnextIndex < pi)
                                    {
                                        pi = s1.NextIndex(pi);
                                    }
                                    // The line calculator is rebuilt from sp1 to the new vertex
                                    // p3, so later s2 candidates are tested against the shortened
                                    // edge rather than the whole original one.
                                    dfl = sp1.GetLDC_Forced(p3);
                                }
                            }
                        }
                    }
                }

                return collisionCount;
            }

            /// <summary>
            /// For each edge of the smaller shape, tests the larger shape's edges that GetIndices
            /// returns for its bounds. At each crossing it either copies a nearby unshared endpoint
            /// into the other shape as a linked vertex, or inserts a new linked vertex at the
            /// crossing into both shapes. Crossings next to already shared vertices are squashed.
            /// Returns how many crossings were not squashed. When both nearby endpoints are
            /// unshared it throws, which StitchShapes catches and logs.
            /// </summary>
            public static int FindCollisions(
                Shape s1, Shape s2)
            {
                // Swapping makes s1 the shape with at least as many points; only the local
                // references change.
                if (s2.PointCount > s1.PointCount)
                {
                    //  Shapes are peers, SWAP!
                    Shape t = s1;
                    s1 = s2;
                    s2 = t;
                }

                int adjPointCollisionCount = 0;
                double intersection = 0;
                for (int ci = 0; ci < s2.PointCount; ci++)
                {
                    // mj is the index of the edge's far end, wrapping to 0 after the last vertex.
                    int mj = s2.NextIndex(ci);

                    Vertex p2a = s2.Points[ci];
                    Vertex p2b = s2.Points[mj];

                    LineDistanceCalc dfl = p2a.GetLDC(p2b);

                    int prevIndex = -1;
                    int jmIndex = -1;
                    Vertex p1a = null;
                    Vertex p1b = null;

                    // Only the s1 edges found for the bounds of this s2 edge are tested.
                    GeoRectangle g2 = GeoRectangle.FromPoints(new Coordinate[] { p2a.Location, p2b.Location });
                    Polarity polarity = Polarity.Same;
                    bool isIntersect_b = false;
                    bool wasPrevIntersect_b = false;
                    Coordinate collisionCoord = Coordinate.Null;
                    foreach (Shape.IndexPair pr in s1.GetIndices(g2))
                    {
                        // polarity is passed by ref from call to call, so each test of p1b depends
                        // on the test just before it. When the new pair does not continue from the
                        // previous pair's end, the test is first primed from its start vertex p1a;
                        // otherwise the previous end is reused as the start, along with its
                        // result.
                        if (pr.PrevIndex != jmIndex)
                        {
                            //  jm has changed
                            prevIndex = pr.PrevIndex;
                            p1a = s1._Points[prevIndex];
                            dfl.IsLineIntersection(p1a.LocationD, ref polarity, out wasPrevIntersect_b);
                            _ = dfl.IsRightSideNegative;
                        }
                        else
                        {
                            prevIndex = jmIndex;
                            p1a = p1b;
                            wasPrevIntersect_b = isIntersect_b;
                        }

                        jmIndex = pr.Index;
                        p1b = s1.Points[jmIndex];
                        bool hasIntersection = dfl.IsLineIntersection(p1b.LocationD,
                            ref polarity, out isIntersect_b);
                        bool isCollision = false;
                        if (hasIntersection)
                        {
                            // intersection comes back as the position along the s2 edge and p1ab
                            // as the position along the s1 edge; the Lerp calls below use them
                            // that way.
                            intersection = dfl.FindIntersectionWithLineSegment(p1a.LocationD,
                                p1b.LocationD, out double p1ab);

                            //  Check the intersection with respect to
                            //  the distance along each line
                            bool intersectTrue = intersection >= -1e-5 && intersection <= 1 + 1e-5
                                && p1ab >= -1e-5 && p1ab <= 1 + 1e-5;

                            if (intersectTrue)
                            {
                                // A crossing at p1b, when p1b is already the partner of either end
                                // of the s2 edge, is an existing link rather than a new collision.
                                if (p2a.IsShared && p2a.SharedPoint == p1b)
                                {
                                    intersectTrue = false;
                                }
                                else if (p2b.IsShared && p2b.SharedPoint == p1b)
                                {
                                    intersectTrue = false;
                                }
                            }

                            if (intersectTrue)
                            {
                                isCollision = true;
                                // The crossing point is interpolated on the s1 edge when p1ab lies
                                // within 0 to 1; when p1ab is only inside the tolerance, it is
                                // interpolated on the s2 edge instead.
                                if (p1ab >= 0 && p1ab <= 1)
                                {
                                    collisionCoord = Coordinate.Lerp(p1a.Location, p1b.Location, p1ab);
                                }
                                else
                                {
                                    collisionCoord = Coordinate.Lerp(p2a.Location, p2b.Location, intersection);
                                }
                            }
                        }

                        if (isCollision)
                        {
                            // The result is read as negative when the crossing is not near either
                            // given point, 1 for the first point and any other non-negative value
                            // for the second; 873 is passed for both tolerances.
                            int p2Near = collisionCoord.IsNearTo(873, 873,
                                p2a.Location, p2b.Location);
                            int p1Near = collisionCoord.IsNearTo(873, 873,
                                p1a.Location, p1b.Location);
                            bool collisionWasSquashed = false;
                            // Four outcomes follow. If the crossing is near ends of both edges,
                            // one of those ends must be shared, and the crossing is squashed. If
                            // it is near only an s2 end, that end is copied into s1. If it is near
                            // only an s1 end, that end is copied into s2. If it is near neither,
                            // the crossing itself is inserted into both shapes. An end that is
                            // already shared squashes the crossing instead of being copied.
                            if (p2Near >= 0 || p1Near >= 0)
                            {
                                Vertex p2n = p2Near == 1 ? p2a : p2b;
                                Vertex p1n = p1Near == 1 ? p1a : p1b;
                                if (p2Near >= 0)
                                {
                                    if (p1Near >= 0)
                                    {
                                        //  BOTH, we're along the end of a shared point?
                                        if (p2n.IsShared || p1n.IsShared)
                                        {
                                            collisionWasSquashed = true;
                                        }
                                        else
                                        {
                                            throw new Exception("SOMETHING WENT WRONG");
                                        }
                                    }
                                    else
                                    {
                                        if (!p2n.IsShared)
                                        {
                                            // A copy of p2n's location is inserted into s1 at
                                            // jmIndex, ahead of the old p1b, and linked to p2n;
                                            // p1b now names the new vertex.
                                            p1b = s1.InsertCoord(jmIndex, p2n.Location);
                                            p1b.SetSharedPoint(p2n);
                                        }
                                        else
                                        {
                                            collisionWasSquashed = true;
                                        }
                                    }
                                }
                                else
                                {
                                    if (!p1n.IsShared)
                                    {
                                        // When the edge wraps (mj is 0), inserting at PointCount
                                        // appends after the last vertex, so the new vertex still
                                        // lands between p2a and the first vertex rather than at
                                        // the front.
                                        if (mj == 0)
                                        {
                                            mj = s2.PointCount;
                                        }
                                        p2b = s2.InsertCoord(mj, p1n.Location);
                                        p2b.SetSharedPoint(p1n);
                                    }
                                    else
                                    {
                                        //  this is already a shared point insertion
                                        collisionWasSquashed = true;
                                    }
                                }
                            }

                            //  We need to see if the collision was too close to another
                            //  point for safety, in which case, just squash it
                            else
                            {
                                //  Add and insert the new intersection point
                                if (mj == 0)
                                {
                                    mj = s2.PointCount;
                                }
                                // Both shapes get a vertex at the crossing, s2 at its edge end and
                                // s1 before p1b, and the two are linked.
                                p2b = s2.InsertCoord(mj, collisionCoord);
                                p1b = s1.InsertCoord(jmIndex, collisionCoord);
                                p2b.SetSharedPoint(p1b);
                            }

                            if (!collisionWasSquashed)
                            {
                                //  It's VERY important to insert the points at the end-indices
                                //  so we DO NOT check the points we just inserted!
                                adjPointCollisionCount++;

                                // Insertions shift indices, so the loop indices are read back from
                                // the vertex objects. The s2 edge now ends at the inserted vertex,
                                // and its line calculator is rebuilt for that shorter edge.
                                ci = p2a.Index;
                                mj = p2b.Index;
                                prevIndex = p1a.Index;
                                jmIndex = p1b.Index;

                                //  Get the new line distance calculator
                                dfl = p2a.GetLDC(p2b);
                                _DebugDraw();
                            }
                        }

                        prevIndex = jmIndex;
                        p1a = p1b;
                    }
                }

                return adjPointCollisionCount;
            }

            /// <summary>
            /// Walks s1 once, starting at its first unshared vertex, and decides at each shared
            /// vertex pa whether s1 enters or leaves s2 there. The test uses pa's neighbours, its
            /// partner pc and pc's previous vertex. Classified vertices are linked to their
            /// partners and returned in walk order. Stretches where both outlines run opposite each
            /// other between shared neighbours are flagged as parallel intersections, skipped, and
            /// reported through hasParallelLines.
            /// </summary>
            static List<Vertex> _DetermineEntriesExits(
                Shape s1, Shape s2,
                int s1Index, int s2Index,
                out bool hasParallelLines)
            {
                List<Vertex> l = new List<Vertex>();

                hasParallelLines = false;
                // t counts shared vertices of s1; allAreShared is true only when exactly one
                // vertex is shared, and that case forces both flags on below.
                int t = 0;

                foreach (Vertex v in s1.Points)
                {
                    if (v.IsShared)
                    {
                        t++;
                    }
                }

                bool allAreShared = t == 1;
                bool wasChange = false;
                bool hadParallel = true;

                // oldParallelIndex holds the unshared vertex that last ended a parallel run, so
                // the same vertex cannot end a run twice in a row.
                int oldParallelIndex = -1;

                //  Search for a start point where the lines are not moving directly toward
                //  one another. If we don't make this check, we'll get false inverting
                //  of the entry-exit states.
                int searchDirectionStartPoint = 0;
                // If every vertex is shared, the search wraps back to 0 and the walk starts there.
                do
                {
                    if (!s1.Points[searchDirectionStartPoint].IsShared)
                    {
                        break;
                    }
                    searchDirectionStartPoint = s1.NextIndex(
                        searchDirectionStartPoint);
                }
                while (searchDirectionStartPoint != 0);

                for (int q = 0; q < s1.PointCount; q++)
                {
                    // Offsetting by the start and taking the remainder visits every vertex exactly
                    // once: start 3 in a 5-point shape gives 3, 4, 0, 1, 2.
                    int z = (searchDirectionStartPoint + q) % s1.PointCount;
                    Vertex pa = s1.Points[z];
                    if (pa.SharedPoint == null)
                    {
                        //  Only the first point after a shared point is invalid,
                        //  when a regular point, snapped. But the following points
                        //  need to be evaluated, because they may be snapped as well.
                        if (wasChange && z != oldParallelIndex)
                        {
                            oldParallelIndex = z;
                            z = s1.PrevIndex(z);
                            z = s1.PrevIndex(z);
                            hadParallel = false;
                        }
                        wasChange = false;
                        continue;
                    }
                    Vertex pb = pa.Prev;
                    Vertex pc = pa.SharedPoint;
                    Vertex pd = pc.Prev;

                    // dInv compares pa with pc's previous vertex and cInv compares pb with pc,
                    // both through IsOppositeDirection170.
                    bool dInv = pa.IsOppositeDirection170(pd);
                    bool cInv = pb.IsOppositeDirection170(pc);

                    Vertex pe = pa.Next;

                    // When both pairs run opposite, both neighbours of pa are shared and no run
                    // has just ended, pa and pc are flagged as parallel and skipped without an
                    // entry or exit.
                    if (cInv && dInv
                        && pb.IsShared && pe.IsShared
                        && hadParallel)
                    {
                        wasChange = true;
                        hasParallelLines = true;
                        pa.IsParallelIntersection = true;
                        pc.IsParallelIntersection = true;
                        continue;
                    }

                    wasChange = false;

                    // pd and pc are each tested against pb and pa. isConvex, read from
                    // pb.IsConcave, requires both tests to agree when true and either one when
                    // false. Example: p3Entry true and p4Entry false gives an entry only when
                    // isConvex is false.
                    pd.CalcExitEntry(pb, out bool p1Entry, out bool p1Exit);
                    pd.CalcExitEntry(pa, out bool p2Entry, out bool p2Exit);

                    pc.CalcExitEntry(pb, out bool p3Entry, out bool p3Exit);
                    pc.CalcExitEntry(pa, out bool p4Entry, out bool p4Exit);

                    bool isConvex = pb.IsConcave;

                    bool isEntry = false;
                    bool isExit = false;
                    if (isConvex)
                    {
                        isEntry = p3Entry & p4Entry;
                        isExit = p1Exit & p2Exit;
                    }
                    else
                    {
                        isEntry = p3Entry | p4Entry;
                        isExit = p1Exit | p2Exit;
                    }

                    if (isExit && isEntry)
                    {
                        //  This state signifies a paper thin wafer
                        //  cutting the shape in half, with both sides at the same distance.
                        //  This must be an isolated parallel condition where the lines run
                        //  right along the edge of each other.
                        //  An edge of pixel's width will not produce a good entry or exit line.
                        if (pd.IsShared)
                        {
                            // When both flags survive, exit is dropped if pd's partner is pb or
                            // pa. Only if exit survives is entry dropped when pc's next vertex is
                            // paired with pa or pa's next vertex; otherwise the vertex stays both
                            // entry and exit.
                            int r = pd.SharedPoint.Index;
                            if (r == pb.Index || r == pa.Index)
                            {
                                isExit = false;
                            }
                        }

                        if (isExit)
                        {
                            Vertex f = pc.Next;
                            if (f.IsShared)
                            {
                                int k = f.SharedPoint.Index;
                                if (k == pa.Index || k == pa.Next.Index)
                                {
                                    isEntry = false;
                                }
                            }
                        }
                    }

                    bool isInvalid = !isEntry && !isExit;

                    if (!isInvalid)
                    {
                        if (isEntry || isExit)
                        {
                            l.Add(pa);
                            if (allAreShared)
                            {
                                //  ENSURE BOTH POINTS BECOME ENTRY AND EXIT
                                //  This is a temporary state being tested, because totally
                                //  overlapping, or parallel, shapes cause a bunch of trouble.
                                isEntry = isExit = true;
                            }

                            // These cross-named links are what _MergeShapes follows: ExitPoint to
                            // jump from an s1 exit into s2, and EntryPoint to jump from an s2
                            // entry back into s1.
                            if (isEntry)
                            {
                                pa.ExitPoint = pc;
                                pc.ExitPoint = pa;
                            }

                            if (isExit)
                            {
                                pa.EntryPoint = pc;
                                pc.EntryPoint = pa;
                            }

                            // A vertex classified right after a parallel run is flagged as a
                            // parallel intersection, and the flag resets so only that one vertex
                            // gets it.
                            if (!hadParallel)
                            {
                                hadParallel = true;
                                pa.IsParallelIntersection = true;
                            }
                        }
                        else
                        {
                            wasChange = true;
                            hadParallel = true;
                        }

                        if (IsDebugDrawing)
                        {
                            _DebugDraw(pa.Location);
                        }
                    }
                    else
                    {
                        wasChange = false;
                        hadParallel = true;
                    }
                }

                return l;
            }

            /// <summary>
            /// For each s2 vertex that is an entry inside a parallel run, moves the entry to the
            /// vertex _FindFirstParallelEntrance chooses. The old link is cleared on both sides,
            /// the chosen vertex is flagged as an entry, and its partner's EntryPoint points to it.
            /// </summary>
            static void _FixParallelEntries(Shape s1, Shape s2)
            {
                for (int pi = 0; pi < s2.PointCount; pi++)
                {
                    Vertex l = s2.Points[pi];
                    if (l.IsEntry && l.IsParallelIntersection)
                    {
                        Vertex m = _FindFirstParallelEntrance(s2, l);
                        if (m != l)
                        {
                            l.EntryPoint.EntryPoint = null;
                            l.EntryPoint = null;
                            m.IsEntry = true;
                            m.SharedPoint.EntryPoint = m;
                        }
                    }
                }
            }

            /// <summary>
            /// Steps forward from startPoint through consecutive parallel-intersection vertices,
            /// taking at most PointCount minus one steps. Returns the first non-parallel vertex if
            /// it is shared, otherwise the last parallel one, and startPoint if the steps run out.
            /// Example: starting at 3 with 4 and 5 parallel and 6 non-parallel and shared gives 6;
            /// if 6 is unshared, it gives 5.
            /// </summary>
            static Vertex _FindFirstParallelEntrance(Shape s2, Vertex startPoint)
            {
                //  Find the index of the last duplicate parallel point
                int j = startPoint.Index;
                int k = s2.PointCount - 1;
                Vertex n = startPoint;
                for (; k > 0; k--)
                {
                    int m = s2.NextIndex(j);
                    Vertex l = s2.Points[m];
                    if (!l.IsParallelIntersection)
                    {
                        if (l.IsShared)
                        {
                            return l;
                        }
                        return n;
                    }
                    j = m;
                    n = l;
                }
                return startPoint;
            }

            static Shape _MergeShapes(Shape s1, Shape s2,
                Shape merged, int skipStartPoints,
                bool isSingleEntryExit)
            {
                // The point list is replaced, so the outline starts empty whatever merged held
                // before.
                merged._Points = new List<Vertex>();
                int s1PC = s1.PointCount;
                int s2PC = s2.PointCount;
                // Finds the first exit of s1 after skipping skipStartPoints of them; when none is
                // left, null tells the caller that no more start points exist.
                int s1i = 0;

                Vertex s1Pt = null;
                while (true)
                {
                    if (s1i >= s1PC)
                    {
                        return null;
                    }
                    s1Pt = s1.Points[s1i];
                    if (s1Pt.IsExit)
                    {
                        if (skipStartPoints > 0)
                        {
                            skipStartPoints--;
                        }
                        else
                        {
                            break;
                        }
                    }
                    s1i++;
                }
                int prevS1i = s1.NextIndex(s1i);

                // The walk begins at the s2 partner of the chosen exit, which becomes the first
                // merged point.
                int s2i = s1Pt.ExitPoint.Index;
                int s2iStart = s2i;
                int newMergeIndex = merged.PointCount;
                Vertex p2 = merged.InsertCoord(newMergeIndex, s2.Points[s2i].Location);
                bool takeS2Points = true;
                // The merged outline may not exceed the combined point count of both shapes; a
                // longer one ends the walk early.
                int infiniteLoopCheckLimit = s1PC + s2PC;
                bool wasEntry = false;

                _DebugDraw(s1.Points[s1i].Location);

                while (true)
                {
                    if (merged._Points.Count > infiniteLoopCheckLimit)
                    {
                        //  Break out of this while loop, we are running away
                        break;
                    }

                    if (takeS2Points)
                    {
                        s2i = (s2i + 1) % s2PC;
                        p2 = s2.Points[s2i];
                        _DebugDraw(p2.Location);
                        // Returning to the start ends the walk. The exception is a single
                        // entry-exit merge whose start is itself an entry not yet used; there the
                        // walk continues through it so it can switch to s1.
                        if (s2i == s2iStart
                            && (wasEntry || !p2.IsEntry || !isSingleEntryExit))
                        {
                            break;
                        }
                        // At an entry on s2, the walk switches to s1 at the linked vertex, which
                        // is added in place of the s2 point.
                        if (p2.IsEntry)
                        {
                            wasEntry = true;
                            takeS2Points = false;
                            prevS1i = p2.EntryPoint.Index;
                            s1Pt = s1.Points[prevS1i];
                            _AddMergedPoint(merged, s1Pt);
                            continue;
                        }
                        _AddMergedPoint(merged, p2);
                    }
                    else
                    {
                        prevS1i = (prevS1i + 1) % s1PC;
                        // Coming back round to the starting exit of s1 closes the outline.
                        if (prevS1i == s1i)
                        {
                            break;
                        }
                        s1Pt = s1.Points[prevS1i];
                        _DebugDraw(s1Pt.Location);
                        // An s1 exit without its own EntryPoint switches back to s2 at its
                        // partner, whose location is added instead.
                        if (s1Pt.IsExit && s1Pt.EntryPoint == null)
                        {
                            takeS2Points = true;
                            s2i = s1Pt.ExitPoint.Index;
                            p2 = s2.Points[s2i];
                            _AddMergedPoint(merged, p2);
                        }
                        else
                        {
                            _AddMergedPoint(merged, s1Pt);
                        }
                    }
                }

                // Calculate runs after every walk, including one cut short by the point limit.
                merged.Calculate();
                _DebugDraw(Coordinate.Null);
                return merged;
            }

            /// <summary>
            /// Appends a copy of p's location with its hydro and terrain flags, and marks p and any
            /// partner as merged.
            /// </summary>
            private static void _AddMergedPoint(Shape merged, Vertex p)
            {
                Vertex newPoint = merged.AddCoord(p.Location);
                newPoint.IsHydro = p.IsHydro;
                newPoint.IsTerrain = p.IsTerrain;
                p.WasMerged = true;
                if (p.SharedPoint != null)
                {
                    p.SharedPoint.WasMerged = true;
                }
            }

            /// <summary>
            /// Checks through dfl whether line2b gives a crossing and, if so, turns the fixed-point
            /// distance into a point on p1a to p1b and decides whether it welds to either end. The
            /// accepted band widens as p1a's edge gets shorter: at 800 feet, max is 400 * 1024 /
            /// 800 = 512, so du from -512 to 1536 is accepted, p1aWeld holds up to 512 and p1bWeld
            /// from 512 up.
            /// </summary>
            static Coordinate _FindCollision(MathUtil.DistanceFromLineCalculator dfl,
                Vertex line2a, Vertex line2b, Vertex p1a, Vertex p1b,
                ref IntegerFloats.Scalar10 distFromStart, ref bool wasPrevDistNegative,
                out bool p1aWeld, out bool p1bWeld)
            {
                if (dfl.IsLineIntersection(line2b.Location,
                    ref wasPrevDistNegative))
                {
                    distFromStart = dfl.FindIntersectionWithLineSegment(line2a.Location,
                        line2b.Location, out IntegerFloats.Scalar10 s2Distance);

                    int max = (int)(400 * 1024L / (long)p1a.Length.Feet);
                    int units = 1024 + max;
                    int du = distFromStart._Units;
                    if (du >= -max && du <= units)
                    {
                        Coordinate intersection = Coordinate.Lerp(p1a.Location, p1b.Location,
                            distFromStart.Value);

                        p1aWeld = du <= max;
                        p1bWeld = du >= 1024 - max;

                        // Only for edges longer than 400 * 1024 feet, a weld also needs the point
                        // to be within BufferFt of that end; an intersection exactly at the end
                        // keeps its weld.
                        if (p1a.Length.Feet > 400 * 1024)
                        {
                            if (p1aWeld
                                && intersection != p1a.Location)
                            {
                                var distToPa = intersection.FindDistance(p1a.Location);
                                if (distToPa.Feet > BufferFt)
                                {
                                    p1aWeld = false;
                                }
                            }

                            if (p1bWeld
                                && intersection != p1b.Location)
                            {
                                var distToPb = intersection.FindDistance(p1b.Location);
                                if (distToPb.Feet > BufferFt)
                                {
                                    p1bWeld = false;
                                }
                            }
                        }
                        return intersection;
                    }
                }
                // With no crossing in the band, both weld flags are false and Coordinate.Null is
                // returned.
                p1aWeld = false;
                p1bWeld = false;
                return Coordinate.Null;
            }

            public static void CleanUpShape(Shape s)
            {
                // Final is set to s before the shape is cleaned in place; loops are removed both
                // before and after MakeConvex, and Calculate runs last so derived data reflects
                // the final points.
                Final = s;

                s.RemoveReverseLoops();

                //  Ensure that all points are circling in a clockwise manner
                s.EnsureClockwise();

                s.RemoveLoops();
                s.MakeConvex();
                s.RemoveLoops();
                s.Calculate();
            }

            /// <summary>
            /// Cleans every shape, then compares each pair once per pass; a merged pair is replaced
            /// by the result in the first slot and the second is dropped. Passes repeat until one
            /// merges nothing, so a merged shape is retried against all others. Terrain-only pairs
            /// are skipped unless stitchTerrain is set, and a pair that throws is logged and left
            /// unchanged. s_AbortNow returns at once, leaving the list partly stitched and skipping
            /// the final reset and PrepareForRendering.
            /// </summary>
            public static void StitchShapes(Progress.StitchingProgress prog, List<Shape> shapes,
                bool addSourceShapes, bool stitchTerrain, int altIndex)
            {
                IsDebugDrawing = false;
                s_SaveImageCount = 0;
                s_SaveCounts.Clear();
                int sc = -1;
                foreach (Shape s in shapes)
                {
                    sc++;
                    // S1 and S2 both point at the shape being cleaned while CleanUpShape runs.
                    S1 = s;
                    S2 = s;

                    CleanUpShape(s);
                }

                bool shapesHaveChanged = true;
                Time timeOut = Time.Zero;

                int bigPointCount = 0;
                foreach (Shape s in shapes)
                {
                    bigPointCount += s.PointCount;
                }

                while (shapesHaveChanged)
                {
                    shapesHaveChanged = false;
                    //  Perform stitch computation loop
                    for (int s1i = 0; s1i < shapes.Count; s1i++)
                    {
                        Shape s1 = shapes[s1i];
                        for (int s2i = s1i + 1; s2i < shapes.Count; s2i++)
                        {
                            if (s_AbortNow)
                            {
                                return;
                            }
                            Shape s2 = shapes[s2i];
                            // estimateLeft, the product of the two point counts, is reported to
                            // prog for compared and skipped pairs alike.
                            int estimateLeft = s1.PointCount * s2.PointCount;

                            if (s1.IsTerrainOnly && s2.IsTerrainOnly && !stitchTerrain)
                            {
                                if (prog != null)
                                {
                                    prog.Update(estimateLeft);
                                }
                                continue;
                            }

                            VertsCompared += s1.PointCount * s2.PointCount;
                            // The status text is refreshed at most every two seconds. Above
                            // 21000000 it shows millions by shifting right 20 bits, otherwise
                            // thousands by shifting 10: 30000000 shows 28M and 500000 shows 488K.
                            if (Time.ApplicationTime > timeOut)
                            {
                                timeOut = Time.ApplicationTime
                                    + Time.FromSeconds(2);
                                string vertsStr = VertsCompared > 21000000
                                    ? (VertsCompared
                                       >> 20).ToString() + "M"
                                    : (VertsCompared
                                       >> 10).ToString() + "K";
                                StatusForm.UpdateStatusText("Stitching...  "
                                    + vertsStr + " verts completed");
                            }
                            try
                            {
                                Shape s3 = _StitchShape(s1, s2, s1i, s2i, altIndex);
                                if (prog != null)
                                {
                                    prog.Update(estimateLeft);
                                }

                                // A result only counts when it has more than two points; otherwise
                                // the pair stays as it was.
                                if (s3 != null && s3.PointCount > 2)
                                {
                                    s3.EnsureClockwise();
                                    shapesHaveChanged = true;
                                    // s2i is always above s1i, so removing it leaves s1i's slot in
                                    // place. Decrementing s2i makes the loop revisit that index,
                                    // which now holds the shape after the removed one.
                                    shapes.RemoveAt(s2i);
                                    bool ht1 = s1.HasTerrain;
                                    bool ht2 = s2.HasTerrain;
                                    s3.IsTerrainOnly = false;
                                    if (ht1 || ht2)
                                    {
                                        s3.HasTerrain = true;
                                    }
                                    if (s1.HasHydro || s2.HasHydro)
                                    {
                                        s3.HasHydro = true;
                                    }

                                    // Source shapes accumulate: a shape that already carries
                                    // sources from an earlier merge passes them on, while an
                                    // unmerged shape adds itself.
                                    if (addSourceShapes)
                                    {
                                        if (s1.AA_SourceObstructions != null)
                                        {
                                            foreach (Shape so in s1.AA_SourceObstructions)
                                            {
                                                s3.AddSourceShape(so);
                                            }
                                        }
                                        else
                                        {
                                            s3.AddSourceShape(s1);
                                        }
                                        if (s2.AA_SourceObstructions != null)
                                        {
                                            foreach (Shape so in s2.AA_SourceObstructions)
                                            {
                                                s3.AddSourceShape(so);
                                            }
                                        }
                                        else
                                        {
                                            s3.AddSourceShape(s2);
                                        }
                                    }
                                    else
                                    {
                                        // Without source tracking, the result takes s1's
                                        // terrain-only, hydro-only and name settings, overriding
                                        // the IsTerrainOnly reset above.
                                        s3.IsTerrainOnly = s1.IsTerrainOnly;
                                        s3.IsHydroOnly = s1.IsHydroOnly;
                                        s3.Name = s1.Name;
                                    }

                                    shapes[s1i] = s3;
                                    s1 = s3;
                                    s2i--;
                                }
                            }
                            catch (Exception e)
                            {
                                Log.Error("RealPlan.StitchShape()"
                                    + " - failed with exception: {0}", e);
                            }
                        }
                    }
                }
                // Debug state and the static shape references are cleared once all passes finish,
                // and then every shape is prepared for rendering.
                IsDebugDrawing = false;
                IsDebuggingEnabled = false;
                S1 = null;
                S2 = null;
                Merged = null;
                DrawNormals = false;

                int tc = 0;
                foreach (Shape s in shapes)
                {
                    s.PrepareForRendering();
                    tc += s.PointCount;
                }
            }

            /// <summary>
            /// Saves the debug image for debugging.
            /// </summary>
            /// <returns>The file name of the image saved.</returns>
            public static string _DebugDraw(Coordinate focus)
            {
                // Stores focus in DebugFocus before drawing.
                DebugFocus = focus;
                return _DebugDraw();
            }

            /// <summary>
            /// Saves the debug image for debugging.
            /// </summary>
            /// <returns>The file name of the image saved.</returns>
            public static string _DebugDraw()
            {
                if (IsDebuggingDisabled && LastDebugType == "")
                {
                    return "";
                }
                // An image is saved only while IsDebugDrawing is set. Each attempt bumps
                // s_DbgDrawCount, and any exception from saving is caught so debug output cannot
                // stop stitching.
                if (IsDebugDrawing)
                {
                    s_DbgDrawCount++;
                    try
                    {
                        return _SaveToImage(DebugDrawName);
                    }
                    catch
                    {
                    }
                }
                return "";
            }

            /// <summary>
            /// Merges two outlines into one shape, or returns null when they do not combine. When
            /// containment is detected up front, it returns a clone of the outer shape with the
            /// inner one merged in. Otherwise it builds links in order: shared nearby points,
            /// near-edge snaps in both directions, crossing insertions, short-edge removal, then
            /// entry and exit classification. The outline walk is then retried from successive
            /// exits until its bounds and point count are acceptable.
            /// </summary>
            static Shape _StitchShape(Shape s1, Shape s2,
                int s1Index, int s2Index, int altIndex)
            {
                // Shapes with disjoint bounds cannot overlap, so no further work is done.
                if (!s1.Bounds.Intersects(s2.Bounds))
                {
                    return null;
                }

                StitchShapeCount++;
                s_DEBUG = false;
                if (s_DEBUG)
                {
                    IsDebuggingEnabled = true;
                }
                DrawNormals = true;

                IsDebuggingDisabled = !IsDebuggingEnabled;
                s_WasImageSaved = false;
                s_CompareCount++;
                IsDebugDrawing = false;
                DrawNormals = true;

                // The pair and its indexes are published in statics, which helpers such as
                // _DrawShape compare against when drawing.
                S1 = s1;
                S2 = s2;
                S1Index = s1Index;
                S2Index = s2Index;

                Merged = null;

                Final = null;

                if (s_DEBUG)
                {
                    _SaveToImage("Start");
                }

                //  ALGORITHM:
                //  1. For all points in Shape1
                //     1a. For all adjacent line segments in Shape2 (with respect to shape 1's point)
                //         1aA. If there is a line which passes within range of
                //                  a point in Shape1, set the points to the same location
                //  2. For points in Shape1
                //     2a. Mark entry or exit points from Shape2
                //  3. Split shapes into two at an entry and adjacent exit point
                //  Until merged complete
                //  4. Choose the best merge solution
                //      - with least number of points

                ShapeIntersectionResult ir1 = RealPlan.Shape.DetectCollisionsAndEncapsulation(
                    s1, s2);
                // The up-front test lets containment and disjoint cases skip every stitching step.
                if (ir1 == ShapeIntersectionResult.NoIntersections)
                {
                    return null;
                }

                if (ir1 == ShapeIntersectionResult.FirstContainsSecond)
                {
                    //  Return large shape, it contains the small one!
                    Final = s1.Clone();
                    Final.Merge(s2);
                    return Final;
                }

                if (ir1 == ShapeIntersectionResult.SecondContainsFirst)
                {
                    //  Return large shape, it contains the small one!
                    Final = s2.Clone();
                    Final.Merge(s1);
                    return Final;
                }

                // Both shapes are reset before any linking; the steps below skip vertices that
                // already have partners, so leftover state would change their results.
                s1.ResetStitching();
                s2.ResetStitching();

                int sharedPointCount = _FindSharedPoints(s1, s2,
                    s1Index, s2Index);

                _DebugDraw();

                // Snapping runs in both directions so that vertices of each shape can land on the
                // other's edges.
                int collCount1 = _AttachClosePointsCollisions(s1, s2);

                _DebugDraw();

                int collCount2 = _AttachClosePointsCollisions(s2, s1);

                _DebugDraw();

                if (IsDebugDrawing)
                {
                    _DebugDraw(Coordinate.Null);
                }

                if (s_AbortNow)
                {
                    return null;
                }

                //  Find all collisions between system ONLY,
                //  Collisions have already been taken care of
                //  from close-proximity (above!)
                FindCollisions(s1, s2);

                if (s_AbortNow)
                {
                    return null;
                }

                if (IsDebugDrawing)
                {
                    _DebugDraw(Coordinate.Null);
                }

                RemoveShortLines(s1);
                RemoveShortLines(s2);

                if (IsDebugDrawing)
                {
                    _DebugDraw(Coordinate.Null);
                }

                // The entry and exit links set here decide where the merge walk switches between
                // shapes.
                List<Vertex> entries = _DetermineEntriesExits(s1, s2,
                    s1Index, s2Index, out bool s3Parallel);

                if (s_AbortNow)
                {
                    return null;
                }

                if (entries.Count == 0)
                {
                    // With no entries and a single shared vertex, that vertex and its partner
                    // become both entry and exit, so the walk has one place to switch; the count
                    // of one then leads into the single-entry handling below.
                    if (sharedPointCount == 1)
                    {
                        //  The entire point list of s1 and s2 were being ignored
                        //  We pick a single point to join them together
                        foreach (Vertex q in s1.Points)
                        {
                            if (q.IsShared)
                            {
                                q.IsEntry = true;
                                q.IsExit = true;
                                q.SharedPoint.IsEntry = true;
                                q.SharedPoint.IsExit = true;
                                entries.Add(q);
                                break;
                            }
                        }
                    }
                    else if (sharedPointCount == s1.PointCount
                        && s1.PointCount == s2.PointCount)
                    {
                        //  Return large shape, it contains the small one!
                        Final = s1.Clone();
                        Final.Merge(s2);
                        return Final;
                    }
                }

                if (entries.Count == 1)
                {
                    // This case is where two airspaces overlap but there are not
                    // two points at entry or exit. Instead they touch on a side
                    // or line.
                    Vertex p1 = entries[0];
                    // The lone entry and its partner are marked IntersectionType.Both before
                    // containment is tested; if neither shape is inside the other, the walk below
                    // runs in its single entry-exit mode.
                    p1.SharedType = p1.SharedPoint.SharedType
                        = IntersectionType.Both;
                    _DebugDraw(entries[0].Location);
                    if (_IsShapeInsideOtherShape(s1, s2))
                    {
                        Final = s2.Clone();
                        Final.Merge(s1);
                        return Final;
                    }
                    else if (_IsShapeInsideOtherShape(s2, s1))
                    {
                        Final = s1.Clone();
                        Final.Merge(s2);
                        return Final;
                    }
                }

                if (s_AbortNow)
                {
                    return null;
                }

                if (entries.Count > 0)
                {
                    //  3. Split shapes into two at an entry and adjacent exit point
                    //  Until merged complete
                    Merged = new Shape("MERGED", null, null, altIndex);
                    // Merged first takes both shapes' data through Merge; _MergeShapes then
                    // replaces only its point list.
                    Merged.Merge(s1);
                    Merged.Merge(s2);

                    Final = null;

                    // offs is the number of s1 exits skipped before the walk starts, so each retry
                    // begins at a later exit until none remain and the walk returns null.
                    int offs = 0;
                    while (true)
                    {
                        if (s_AbortNow)
                        {
                            return null;
                        }
                        Merged.EnableCalculations = false;
                        Merged = _MergeShapes(s1, s2,
                            Merged, offs, entries.Count == 1);
                        if (Merged == null)
                        {
                            break;
                        }

                        // Bounds are rebuilt from the current coordinates, since points were moved
                        // and inserted, before they are compared with the result.
                        s1.Bounds = GeoRectangle.FromPoints(s1.GetCoordinates());
                        s2.Bounds = GeoRectangle.FromPoints(s2.GetCoordinates());

                        GeoRectangle newBounds = Merged.Bounds;
                        // The result's bounds are widened by Shape.SkipPointCoord before the
                        // containment test.
                        newBounds.Expand(Shape.SkipPointCoord);
                        // newCount is the expected size. With 40 and 30 points, 5 shared points
                        // and 2 and 3 snaps, it is 40 + 30 - 5 - 2 - 3 = 60. An outline of 58 is
                        // accepted; one of 65 first goes through _EliminateRetracing and is
                        // accepted only if that brings it to 60 or fewer.
                        int newCount = s1.PointCount
                            + s2.PointCount - sharedPointCount
                            - collCount1 - collCount2;
                        // Verify that the new merged bounds fully
                        // contain s1 and s2 bounds
                        if (newBounds.Contains(s1.Bounds)
                            && newBounds.Contains(s2.Bounds))
                        {
                            if (Merged.PointCount > newCount)
                            {
                                _EliminateRetracing(Merged);
                            }

                            //  Check that the merged count does not exceed the
                            //  original count. If it does, we're probably just
                            //  retracing old paths with new paths
                            if (Merged.PointCount <= newCount)
                            {
                                break;
                            }
                        }
                        // Something didn't work correctly or there are
                        // too many merged points
                        offs++;
                    }

                    if (s_AbortNow)
                    {
                        return null;
                    }

                    // When every start exit failed, debug capture is enabled at s1's centre with
                    // the MERGE label, and the null result is returned below.
                    if (Merged == null)
                    {
                        //  This was a collision test OR the merge failed
                        EnableDebug("MERGE", s1.Bounds.GetCenter(), 0);
                    }
                    else
                    {
                        // Calculate runs only when _EliminateRetracing reports that it changed the
                        // outline.
                        if (_EliminateRetracing(Merged))
                        {
                            Merged.Calculate();
                        }
                        if (Merged.PointCount > 2)
                        {
                            try
                            {
                                // Final is rebuilt from the merged points, made convex, given both
                                // source shapes' data and cleared of loops; any failure leaves
                                // Final null with a warning rather than failing the whole pair.
                                Final = new Shape(",", null, null, altIndex);
                                Final.ClonePoints(Merged.Points);
                                Final.MakeConvex();
                                Final.Merge(s1);
                                Final.Merge(s2);
                                Final.RemoveLoops();
                            }
                            catch (Exception e)
                            {
                                Log.Warn("Convex processing failed: {0}", e.Message);
                                Final = null;
                            }
                        }
                    }
                }
                else
                {
                    // The shapes lie inside each-other.

                    //  It should at LEAST compare
                    //  the rectangular bounds of s1 and s2.
                    //  At least one point of s2 must be inside of s1,
                    //  and to do that one point of s2 must be inside
                    //  of the s1 rectangular bounds!!!!

                    if (!s1.Bounds.Intersects(s2.Bounds))
                    {
                        //  No intersection possible
                        return null;
                    }

                    else if (Shape.IsShapeInsideShape(s2, s1))
                    {
                        Final = s1.Clone();
                        Final.Merge(s2);
                        //  Return large shape, it contains the small one!
                        return Final;
                    }
                    else if (Shape.IsShapeInsideShape(s1, s2))
                    {
                        Final = s2.Clone();
                        Final.Merge(s1);
                        //  Return large shape, it contains the small one!
                        return Final;
                    }
                    else
                    {
                        //	This processing must have gone wrong somewhere?
                        _SaveToImage("NM");
                    }
                }

                // Every path reaching here saves a Merged image. When no entry existed, Merged is
                // still the null set at the start, so null is returned.
                _SaveToImage("Merged");

                return Merged;
            }
        }
    }
}
