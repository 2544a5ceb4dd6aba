/*
 * Holds the display metadata for one symmetry type and creates instances of it by reflection.
 */
using System;
using SkiaSharp;

namespace Pelvevex
{
    public class SymmetryDescriptor : PropertyChangedImpl
    {
        public ViewModel Model { get; set; }
        public Type Type { get; set; }
        public SymmetryCategory Category { get; set; }
        public string Title { get; set; }
        public string IconName { get; set; }
        public int ControlPointsCount { get; set; }
        public bool HasRotation { get; set; }

        public bool IsSelected
        {
            // Compares types rather than descriptor objects; Model and its active descriptor must
            // be set before this is read.
            get { return Model.ActiveSymmetryDescriptor.Type == Type; }
        }

        #region Environment-specific
        public string WindowsIconSource
        {
            get { return "Assets/" + IconName + ".png"; }
        }
        #endregion

        public Symmetry Create(SKPoint size)
        {
            // Needs Type to derive from Symmetry and have a public constructor taking one SKPoint;
            // otherwise the call or the cast throws.
            return (Symmetry) Activator.CreateInstance(Type, size);
        }
    }
}
