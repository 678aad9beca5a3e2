/*
 * Provides integer-point geometry for screen shapes and a native process launcher that blocks
 * until the process ends. PolysIntersect combines the two lower tests. It first asks PointInPoly
 * whether either polygon's first vertex lies inside the other. It then runs LineSegmentsIntersect
 * over every pair of edges, closing each polygon from its last vertex back to its first.
 * CreateProcess calls the CoreDll import with default attributes, then waits on the returned
 * process handle before reporting whether the create call succeeded.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace lorriRo
{
  /// <summary>
  /// Utilities.Draw has polygon intersection and native process routines.
  /// </summary>
  public partial class Utilities
  {
    /// <summary>The middle of the rectangle, rounded down.</summary>
    public static Point CenterPoint(this Rectangle r)
    {
      // Integer division truncates, so a rectangle at X 10 with Width 5 centers at X 12.
      return new Point(r.X + r.Width / 2, r.Y + r.Height / 2);
    }

    public static class Draw
    {
      private const int DT_CALCRECT = 1024;
      private const int DT_WORDBREAK = 16;
      private const int DT_EDITCONTROL = 8192;

      [DllImport("CoreDll.DLL", SetLastError = true)]
      private extern static int CreateProcess(string imageName, string cmdLine, IntPtr lpProcessAttributes,
        IntPtr lpThreadAttributes, int boolInheritHandles, int dwCreationFlags, IntPtr lpEnvironment,
        IntPtr lpszCurrentDir, byte[] si, lorriRo.Utilities.Draw.ProcessInfo pi);

      [DllImport("CoreDll.dll")]
      private extern static int GetLastError();

      [DllImport("CoreDll.dll")]
      static extern int WaitForSingleObject(IntPtr Handle, int Wait);

      public sealed class ProcessInfo
      {
        public IntPtr hProcess = IntPtr.Zero;
        public IntPtr hThread = IntPtr.Zero;
        public int dwProcessID;
        public int dwThreadID;
      }

      // The CreateProcess function creates a new process and its primary thread.
      // The new process runs the specified executable file 

      public static int GetPInvokeError()
      {
        return GetLastError();
      }

      /// <summary>
      /// Starts ExeName with CmdLine and blocks the calling thread until that process ends. The
      /// return value reports only whether the native create call returned nonzero. A null pi is
      /// replaced by a local instance, so the caller then gets no handles back.
      /// </summary>
      public static bool CreateProcess(string ExeName, string CmdLine, ProcessInfo pi)
      {
        int ci = -1;
        if (pi == null)
          pi = new lorriRo.Utilities.Draw.ProcessInfo();
        byte[] si = new byte[128];

        bool result = CreateProcess(ExeName, CmdLine,
          IntPtr.Zero, IntPtr.Zero, 0, 0,
          IntPtr.Zero, IntPtr.Zero, si, pi) != 0;
        // A wait time of -1 is the Win32 infinite timeout, so this returns only when the process
        // handle is signalled.
        WaitForSingleObject(pi.hProcess, ci);
        return result;
      }

      private struct Rect
      {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public Rect(Rectangle r)
        {
          this.Left = r.Left;
          this.Top = r.Top;
          this.Bottom = r.Bottom;
          this.Right = r.Right;
        }
      }

      #region Polygon and Line Intersection
      public static bool PolysIntersect(Point[] poly1, Point[] poly2)
      {
        // Testing one vertex of each polygon against the other catches the case where one shape
        // lies wholly inside the other and no edges cross. Both arrays must hold at least one
        // point.
        if (PointInPoly(poly1[0], poly2))
          return true;
        if (PointInPoly(poly2[0], poly1))
          return true;

        for (int i = 0; i < poly1.Length; i++)
        {
          Point p0 = poly1[i];
          Point p1;
          if (i == poly1.Length - 1)
            p1 = poly1[0];
          else
            p1 = poly1[i + 1];
          for (int j = 0; j < poly2.Length; j++)
          {
            Point v0 = poly2[j];
            Point v1;
            if (j == poly2.Length - 1)
              v1 = poly2[0];
            else
              v1 = poly2[j + 1];

            if (LineSegmentsIntersect(p0, p1, v0, v1))
              return true;
          }
        }
        return false;
      }

      ///<summary>Finds whether two line segments intersect.</summary>
      ///<returns>Returns true if line segments intersect</returns>
      public static bool LineSegmentsIntersect(Point line1Start, Point line1End, Point line2Start, Point line2End)
      {
        float denominator, ua, ub;
        float xdV2, ydV2, xdV1, ydV1;

        xdV2 = line2End.X - line2Start.X;
        ydV2 = line2End.Y - line2Start.Y;
        xdV1 = line1End.X - line1Start.X;
        ydV1 = line1End.Y - line1Start.Y;

        // ua and ub are the fractions along segment 1 and segment 2 where the two lines meet. For
        // (0,0)-(2,2) against (0,2)-(2,0), the denominator is 8 and both fractions are 0.5,
        // meeting at (1,1). Parallel segments make the denominator zero, the fractions become
        // infinite or NaN, and the range test below fails.
        denominator = (-ydV2 * xdV1 + xdV2 * ydV1);
        ua = (-ydV2 * (line2Start.X - line1Start.X) + xdV2 * (line2Start.Y - line1Start.Y)) /
          denominator;
        ub = (xdV1 * (line2Start.Y - line1Start.Y) - ydV1 * (line2Start.X - line1Start.X)) /
          denominator;


        // Bounds are inclusive, so segments that only touch at an endpoint count as intersecting.
        if ((ua >= 0) && (ua <= 1.0) && (ub >= 0) && (ub <= 1.0))
        {
          return true;
        }
        else
        {
          return false;
        }
      }

      /// <summary>Tests whether point is inside a closed region bounded by  the vertices P(0 to n-1) in 2 dimensions.</summary>
      public static bool PointInPoly(Point point, Point[] poly)
      {
        // Counts the edges that pass above the point on a vertical line through it; an odd count
        // means inside. For the square (0,0),(10,0),(10,10),(0,10) and the point (5,5), only the
        // top edge passes both tests, so one toggle returns true.
        Point p1, p2;

        bool isInside = false;
        if (poly.Length < 3)
          return isInside;
        Point p0 = new Point(poly[poly.Length - 1].X, poly[poly.Length - 1].Y);

        for (int i = 0; i < poly.Length; i++)
        {
          Point p = new Point(poly[i].X, poly[i].Y);
          // p1 becomes the edge end with the smaller X, so p2.X - p1.X is never negative and the
          // cross-product comparison keeps one orientation. The products are widened to long so
          // large coordinates cannot overflow int.
          if (p.X > p0.X)
          {
            p1 = p0;
            p2 = p;
          }
          else
          {
            p1 = p;
            p2 = p0;
          }

          // Intentionally loose with < so that we don't miss triangles that have two straight sides.
          if (((p.X < point.X) == (point.X <= p0.X))  // edge "open" at one end
            && (((long)point.Y - (long)p1.Y) * (long)(p2.X - p1.X) < ((long)p2.Y - (long)p1.Y) * ((long)point.X - (long)p1.X)))
            isInside = !isInside;

          p0 = p;
        }
        return isInside;
      }
      #endregion Polygon and Line Intersection
    }
  }
}
