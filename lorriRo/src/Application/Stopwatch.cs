/*
 * Measures milliseconds since Start using Environment.TickCount. Before Start, the start time is
 * zero.
 */
using System;

namespace lorriRo.Application
{
    public class Stopwatch
    {
        private int _startTime;
        private long _lMills = 0;
        
        public Stopwatch()
        {
        }
        
        public void Start()
        {
            _startTime = Environment.TickCount;
        }
        
        public int GetMills()
        {
            return Environment.TickCount - _startTime;
        }
    }
}
