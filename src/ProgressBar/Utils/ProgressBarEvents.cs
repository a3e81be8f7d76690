/*
 * Supplies a serializable, parameterless UnityEvent so completion callbacks can be wired in the
 * inspector, a min/max width pair, and a value-with-maximum holder that derives fraction and
 * percent forms.
 */
using UnityEngine;
using UnityEngine.Events;


namespace ProgressBar.Utils
{
    [System.Serializable]
    public class OnCompleteEvent : UnityEvent
    {}

    public class FillerProperty
    {
        public float MaxWidth;
        public float MinWidth;

        public FillerProperty(float Min, float Max)
        {
            MinWidth = Min;
            MaxWidth = Max;
        }
    }

    public class ProgressValue
    {
        float m_Value;
        float m_MaxValue;

        public ProgressValue(float value, float MaxValue)
        {
            m_Value = value;
            m_MaxValue = MaxValue;
        }

        public void Set(float newValue) {
            this.m_Value = newValue;
        }

        public float AsFloat { get { return m_Value; } }
        public int AsInt { get { return (int)m_Value; } }

        /// <summary>
        /// Value 30 with maximum 120 gives 0.25 and a percent of 25; a maximum of 0 gives an
        /// infinite or NaN float instead of an exception.
        /// </summary>
        public float Normalized { get { return m_Value / m_MaxValue; } }

        public float PercentAsFloat { get { return Normalized * 100f; } }
        /// <summary>
        /// Truncates 37.9 to 37 but returns it as a float.
        /// </summary>
        public float PercentAsInt { get { return (int)PercentAsFloat; } }
    }
}
