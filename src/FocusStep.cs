/*
 * Holds the measurements of one focus step (position, step, direction, black and white pixel
 * counts, intensity, mean and variance) as public fields. ToString joins them with semicolons in
 * that fixed order, giving one delimited text line per step.
 */
using System.Windows;
using System.Windows.Controls;

namespace ASTROMIRA_WPF
{
    /// <summary>
    /// Data of one focus step
    /// </summary>
    class FocusStep
    {
        //Variables

        public int _position;
        public int _step;
        /// <summary>
        /// Must be set before ToString is called; the parameterless constructor leaves it null, and
        /// ToString then throws.
        /// </summary>
        public string _direction;
        public int _blackPixel;
        public int _whitePixel;
        public int _intensity;
        public double _mean;
        public double _variance;

        public FocusStep() { }

        public FocusStep(int pos, int step, string dir, int black, int white, int intens, double mean, double variance)
        {
            _position = pos;
            _step = step;
            _direction = dir;
            _blackPixel = black;
            _whitePixel = white;
            _intensity = intens;
            _mean = mean;
            _variance = variance;
        }

        //Methods
        public override string ToString()
        {
            // Numbers are formatted with the current culture, so under a French culture a mean of
            // 1.5 is written as "1,5".
            return _position.ToString()+";"+ _step.ToString() + ";" + _direction.ToString() + ";" + _blackPixel.ToString() + ";" + _whitePixel.ToString() + ";" + _intensity.ToString()+";" + _mean.ToString() + ";" + _variance.ToString();
        }
    }
}
