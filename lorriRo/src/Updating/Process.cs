/*
 * Holds a static LaunchApp method that takes a file name, parameters and a wait-for-exit flag.
 */
using System;

namespace lorriRo.Updating
{
  class Process
  {
    public static void LaunchApp( String filename, String paramaters, bool waitForExit )
    {
    }
  }
}
