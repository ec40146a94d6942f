/*
 * Maps an integer from an input range onto an output range by linear interpolation, and clamps
 * inputs outside the input range to the output endpoints.
 */
using System;

namespace Visionary
{
    public class AnalogScaler
    {
        private int OutMinValue { get; set; }

        private int OutMaxValue { get; set; }

        private int InMinValue { get; set; }

        private int InMaxValue { get; set; }

        public AnalogScaler(int outMin, int outMax, int inMin, int inMax)
        {
            OutMaxValue = outMax;
            OutMinValue = outMin;
            InMaxValue = inMax;
            InMinValue = inMin;
        }

        public int GetScale(int currentValue)
        {
            if (currentValue <= InMinValue)
            {
                return OutMinValue;
            }
            else if (currentValue >= InMaxValue)
            {
                return OutMaxValue;
            }

            // For out 0..100 and in 0..65535, an input of 32768 gives 32768/65535 × 100 ≈ 50.0008,
            // which Convert.ToInt32 rounds to 50. When InMin equals InMax, every value is caught
            // by the clamps above, so inRange is never zero here.
            int pos = currentValue - InMinValue;
            int inRange = InMaxValue - InMinValue;
            int outRange = OutMaxValue - OutMinValue;
            int outputScale = Convert.ToInt32(((double)pos / inRange) * outRange);
            // For an inverted output range outRange is negative, so the same sum counts down from
            // OutMinValue.
            return OutMinValue + outputScale;
        }
    }
}
