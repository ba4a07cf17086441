/*
 * Counts Counter constructions and finalizations in static totals; their difference approximates
 * live instances.
 */
namespace ThermoAddon
{
    public class Counter
    {
        public static int allocations = 0;
        public static int deallocations = 0;
        public Counter()
        {
            allocations++;
        }

        ~Counter()
        {
            deallocations++;
        }
    }
}
