/*
 * Turns per-pixel PLS-DA class scores into class labels. Each column of the input holds one score
 * per class. Classify picks the highest score lying strictly between the two cut-offs and
 * translates its row into a class index through a map built once at construction. Apply labels
 * every column, while Append skips columns already set to zero. When built from a module setup,
 * changes to the cut-off properties are written back to that setup.
 */
using System;
using System.Collections.Generic;
using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.Util.Matrix;

namespace Jallavia.Breeze.Api.RealTime.Module
{
    /// <summary>
    /// PLS-DA Real-Time Circuit Module.
    /// Applies a trained PLS-DA model making a prediction for belonging to the specified classes
    /// </summary>
    public class PlsDaRtModule : IRtModuleWithResult
    {
        #region Fields

        /// <summary>
        /// Row i of a score column maps to _map[i], and its length is the number of class names, so
        /// the score matrix needs at least that many rows.
        /// </summary>
        private readonly int[] _map;
        private readonly RtModelParameters.RtModuleSetup _setup;

        private float _cutOffLow;
        private float _cutOffHigh;


        public float CutOffLow
        {
            get => _cutOffLow;
            set
            {
                _cutOffLow = value;
                // Null-conditional because the list-based constructor leaves _setup null, so then
                // only the field changes.
                _setup?.SetScalar("cutofflow", value);
            }
        }

        public float CutOffHigh
        {
            get => _cutOffHigh;
            set
            {
                _cutOffHigh = value;
                _setup?.SetScalar("cutoffhigh", value);
            }
        }

        #endregion


        public PlsDaRtModule(CategoryFactor factor, RtModelParameters.RtModuleSetup plsModuleSetup, RtModelParameters.RtModuleSetup setup)
            : this(factor,
                plsModuleSetup.GetStringArray("variables"),
                setup.GetScalarFloat("cutofflow", 0f), setup.GetScalarFloat("cutoffhigh", 0f))
        {
            // Assigned after the chained constructor runs; the cut-offs it read default to 0 when
            // the setup lacks them.
            _setup = setup;
        }

        public PlsDaRtModule(CategoryFactor factor, IList<string> classNames, float cutOffLow, float cutOffHigh)
        {
            _cutOffLow = cutOffLow;
            _cutOffHigh = cutOffHigh;

            _map = new int[classNames.Count];

            for (int i = 0; i < _map.Length; i++)
            {
                // Without a factor the 1-based position is used, so no class gets 0, the value
                // Classify returns when no score qualifies.
                _map[i] = factor?.GetClassIndex(classNames[i]) ?? (i + 1);
            }
        }

        #region Calculations

        public void Apply(FloatMatrix xMatrix, FloatMatrix yMatrix, int thread, int block)
        {
            int columns = xMatrix.Columns;
            for (int i = 0; i < columns; i++)
                yMatrix.Data[i] = Classify(xMatrix, i);
        }

        public void Append(FloatMatrix xMatrix, FloatMatrix yMatrix)
        {
            int columns = xMatrix.Columns;
            for (int i = 0; i < columns; i++)
            {
                if (yMatrix.Data[i] == 0f) continue; // 0 means that saturation filter has zero padded data
                
                yMatrix.Data[i] = Classify(xMatrix, i);
            }
        }

        private int Classify(FloatMatrix xMatrix, int p)
        {
            int selectedClass = 0;
            float maxScore = _cutOffLow;

            int rs = xMatrix.Rows;
            // Column p starts at offset rows*p, so scores are read column by column: with 3
            // classes, pixel 2 uses Data[6..8].
            int line = rs * p;

            var data = xMatrix.Data;
            for (short i = 0; i < rs; i++)
            {
                float x = data[line + i];
                // Both bounds are strict and maxScore starts at the low cut-off. Example: with low
                // 0.1, high 1.2 and scores 0.2, 0.7, 1.3, row 1 wins, since 1.3 is not below 1.2.
                // If every score were at or under 0.1, the result would stay 0.
                if (x > maxScore && x < _cutOffHigh)
                {
                    maxScore = x;
                    selectedClass = _map[i];
                }
            }

            return selectedClass;
        }

        // not used
        private int ClassifyDistance(FloatMatrix xMatrix, int p)
        {
            int selectedClass = 0;
            float minDistanceScore = float.MaxValue;

            int rs = xMatrix.Rows;
            int line = rs * p;

            var data = xMatrix.Data;
            for (short i = 0; i < rs; i++)
            {
                float x = data[line + i];
                float distance = Math.Abs(1f - x);

                if (distance < minDistanceScore && x > CutOffLow && x < CutOffHigh)
                {
                    minDistanceScore = distance;
                    selectedClass = _map[i];
                }
            }

            return selectedClass;
        }

        #endregion

        public override string ToString()
        {
            return "PlsDA";
        }

        public void CleanUp() { }
    }
}
