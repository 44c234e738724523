/*
 * Time-stamped value records. DataPoint carries a primary and a secondary value with names and an
 * error-correction figure. DataArray pairs a date with an array of values.
 */
using System;

namespace Lanrafen.Model.App
{
    public class DataPoint
    {
        /// <summary>
        /// Defaults to the UTC time at construction, so the parameterless and value-only
        /// constructors stamp the point with its creation time.
        /// </summary>
        public DateTime DateTime { get; set; } = DateTime.UtcNow;
        public double Data { get; set; }
        public double SecondaryData { get; set; }
        public string Name { get; set; }
        public string SecondaryName { get;  set; }

        public double ErrorCorrection { get; set; }

        public DataPoint() { }
        public DataPoint(double data) { Data = data; }
        public DataPoint(DateTime dateTime, double data ) {DateTime = dateTime; Data = data;}
        public DataPoint(DateTime dateTime, string name, double data) { DateTime = dateTime; Name = name; Data = data; }

    }
    public class DataArray
    {
        public DataArray(DateTime dateTime, double[] subData )
        {
            Date = dateTime;
            // Stores the given array reference, so later changes to the caller's array show up
            // here.
            Datas = subData;
        }

        public DataArray()
        {
        }

        public DateTime Date { get; set; }
        public double[] Datas { get; set; }
    }
}
