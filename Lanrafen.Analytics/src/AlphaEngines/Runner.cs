/*
 * Tracks directional changes of a bid/ask stream in log space. Mode 1 means the price is rising
 * and -1 means it is falling. extreme holds the best price since the last change, and reference
 * anchors the overshoot level. Run reports 0 for no event, ±1 for a direction change and ±2 for an
 * overshoot, signed by direction. Both expected levels are rounded to the decimals given at
 * construction. The first Run call, and the first after Reset, only sets up the state.
 */
using System;

namespace Lanrafen.Analytics.AlphaEngines;

public class Runner
{
    private int decimals;
    private double deltaUp;
    private double deltaDown;
    private double dStarUp;
    private double dStarDown;
    private int mode;
    private bool initialized;
    private double extreme;
    private double reference;
    private double expectedDcLevel;
    private double expectedOsLevel;

    /// <summary>
    /// deltaLength is stored as the rounding precision for both levels. Mode starts at 1.
    /// </summary>
    public Runner(int deltaLength, double deltaUp, double deltaDown, double dStarUp, double dStarDown)
    {
        decimals = deltaLength;
        this.deltaUp = deltaUp;
        this.deltaDown = deltaDown;
        this.dStarUp = dStarUp;
        this.dStarDown = dStarDown;
        mode = 1;
    }

    /// <summary>
    /// initialized is cleared here.
    /// </summary>
    public void Reset()
    {
        // Thresholds and decimals are kept. The next Run re-anchors on that tick's ask.
        extreme = 0;
        reference = 0;
        expectedDcLevel = 0;
        expectedOsLevel = 0;
        mode = 1;
        initialized = false;
    }
    public int Run(double bid, double ask)
    {
        if (!initialized)
        {
            initialized = true;
            // Mode is still 1 here, so the first levels are an up-mode reversal below the ask and
            // an overshoot above it.
            extreme = reference = ask;
            FindExpectedDClevel();
            FindExpectedOSlevel();
            return 0;
        }
        if (mode == -1)
        {
            // Rises are tested on the bid and falls on the ask, so the spread has to be crossed
            // before either event fires.
            if (bid >= expectedDcLevel)
            {
                mode = 1;
                extreme = bid;
                reference = bid;
                FindExpectedDClevel();
                FindExpectedOSlevel();
                return 1;
            }


            // A new low moves the reversal level down with it. Passing the overshoot level resets
            // reference to that low, so the next overshoot lies a further dStarDown below.
            if (ask < extreme)
            {
                extreme = ask;
                FindExpectedDClevel();
                if (ask < expectedOsLevel)
                {
                    reference = extreme;
                    FindExpectedOSlevel();
                    return -2;
                }
            }
        }
        else if (mode == 1)
        {
            if (ask <= expectedDcLevel)
            {
                mode = -1;
                extreme = ask;
                reference = ask;
                FindExpectedDClevel();
                FindExpectedOSlevel();
                return -1;
            }

            if (bid > extreme)
            {
                extreme = bid;
                FindExpectedDClevel();
                if (bid > expectedOsLevel)
                {
                    reference = extreme;
                    FindExpectedOSlevel();
                    return 2;
                }
            }
        }

        return 0;
    }
    private void FindExpectedDClevel()
    {
        if (mode == -1)
        {
            // Down mode: extreme·e^deltaUp, and up mode: extreme·e^-deltaDown. With extreme 100,
            // deltaDown 0.01 and decimals 2, that gives 99.00498 rounded to 99.0.
            expectedDcLevel = Math.Round(Math.Exp(Math.Log(extreme) + deltaUp), decimals);
        }
        else
        {
            expectedDcLevel = Math.Round(Math.Exp(Math.Log(extreme) - deltaDown), decimals);
        }
    }
    private void FindExpectedOSlevel()
    {
        if (mode == -1)
        {
            // Down mode: reference·e^-dStarDown, and up mode: reference·e^dStarUp.
            expectedOsLevel = Math.Round(Math.Exp(Math.Log(reference) - dStarDown), decimals);
        }
        else
        {
            expectedOsLevel = Math.Round(Math.Exp(Math.Log(reference) + dStarUp), decimals);
        }
    }
    public double GetExpectedDcLevel()
    {
        return expectedDcLevel;
    }
    public double GetExpectedOsLevel()
    {
        return expectedOsLevel;
    }
    public double GetExpectedUpperIE()
    {
        return  Math.Max(expectedDcLevel, expectedOsLevel);
    }
    public double GetExpectedLowerIE()
    {
        return  Math.Min(expectedDcLevel, expectedOsLevel);
    }
    public double CurrentRefPrice()
    {
        return reference;
    }
    public double CurrentExtreme()
    {
        return extreme;
    }
    public int GetMode()
    {
        return mode;
    }
    public double GetDeltaUp()
    {
        return  deltaUp;
    }
    public double GetDeltaDown()
    {
        return  deltaDown;
    }
    public double GetdStarUp()
    {
        return  dStarUp;
    }
    public double GetdStarDown()
    {
        return  dStarDown;
    }
    /// <summary>
    /// Returns 1 when the upper IE is the DC level and 2 when it is the OS level. Equal levels
    /// count as 2.
    /// </summary>
    public int GetUpperIEtype()
    {
        if (expectedDcLevel > expectedOsLevel)
        {
            return 1;
        }

        return 2;
    }
    /// <summary>
    /// Returns 1 when the lower IE is the DC level, otherwise 2.
    /// </summary>
    public int GetLowerIEtype()
    {
        if (expectedDcLevel < expectedOsLevel)
        {
            return 1;
        }

        return 2;
    }
}
