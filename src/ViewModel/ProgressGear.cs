/*
 * Rescales 0–100 progress from a sub-step into a slice of an outer IProgress, so nested steps
 * report into one overall bar.
 */
using System;

namespace TopologyCheckerUI.ViewModel
{
    class ProgressGear : IProgress<int>
    {
        private readonly IProgress<int> _outer;
        private readonly int _start;
        private readonly int _end;

        private ProgressGear(IProgress<int> outer, int start, int end)
        {
            _outer = outer;
            _start = start;
            _end = end;
        }

        public static ProgressGear Range(IProgress<int> outer, int start, int end) => new(outer, start, end);
        public static ProgressGear Part(IProgress<int> outer, int currentPart, int parts)
        {
            if(parts == 0)
                parts = 1;
            // A zero part count is treated as one. For example, part 1 of 4 maps to the 25–50
            // slice.
            return new(outer, currentPart * 100 / parts, (currentPart + 1) *  100 / parts);
        }

        public void Report(int value)
        {
            // With a null outer, reports are dropped. For example, 50 in a 25–50 slice reports 25
            // + 25*50/100 = 37 (integer division).
            if(_outer != null)
                _outer.Report(_start + ((_end - _start) * value / 100));
        }
    }
}
