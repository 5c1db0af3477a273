/*
 * Presents a two-dimensional array of estimates as an enumerable of rows, one per parameter name,
 * each describing itself through ICustomTypeDescriptor. Code that reads properties via
 * TypeDescriptor sees each row as having one read-only double property per parameter. Each
 * property is named after its parameter and returns that row's cell in the matching column. The
 * array and the parameter list are shared by reference among the matrix, its rows and their
 * descriptors, not copied.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace WELROREL.User.Desktop.Adapters
{
    public class EstimateMatrix : IEnumerable
    {
        private double[,] matrix;
        private readonly List<MatrixRow> rows;

        public EstimateMatrix(double[,] matrix, List<string> parameters)
        {
            this.matrix = matrix;
            // One row object per parameter, built once here; the array needs at least
            // parameters.Count rows and columns or later reads throw.
            rows = Enumerable.Range(0, parameters.Count).Select(r => new MatrixRow(this.matrix, parameters, r)).ToList();
        }

        /// <summary>
        /// Reads the array directly, so indices out of range throw IndexOutOfRangeException.
        /// </summary>
        public double this[int row, int column]
        {
            get => matrix[row, column];
        }

        public IEnumerator GetEnumerator()
        {
            return rows.GetEnumerator();
        }

        private class MatrixRow : ICustomTypeDescriptor
        {
            private double[,] matrix;
            private List<string> parameters;
            private int row;

            public MatrixRow(double[,] matrix, List<string> parameters, int row)
            {
                this.matrix = matrix;
                this.parameters = parameters;
                this.row = row;
            }

            /// <summary>
            /// The row's label, taken from the shared parameter list at the same index.
            /// </summary>
            public string Name => parameters[row];

            AttributeCollection ICustomTypeDescriptor.GetAttributes()
            {
                return AttributeCollection.Empty;
            }

            string? ICustomTypeDescriptor.GetClassName()
            {
                // Each row reports the outer type's name rather than its own.
                return nameof(EstimateMatrix);
            }

            string? ICustomTypeDescriptor.GetComponentName()
            {
                return null;
            }

            TypeConverter? ICustomTypeDescriptor.GetConverter()
            {
                return null;
            }

            EventDescriptor? ICustomTypeDescriptor.GetDefaultEvent()
            {
                return null;
            }

            PropertyDescriptor? ICustomTypeDescriptor.GetDefaultProperty()
            {
                return null;
            }

            object? ICustomTypeDescriptor.GetEditor(Type editorBaseType)
            {
                return null;
            }

            EventDescriptorCollection ICustomTypeDescriptor.GetEvents()
            {
                return EventDescriptorCollection.Empty;
            }

            EventDescriptorCollection ICustomTypeDescriptor.GetEvents(Attribute[]? attributes)
            {
                return EventDescriptorCollection.Empty;
            }

            PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties()
            {
                // Each call builds fresh descriptors. For parameters [a, b] on row 1, property a
                // reads matrix[1, 0] and b reads matrix[1, 1]; columns come from IndexOf, so a
                // repeated name maps to its first position.
                return new PropertyDescriptorCollection(parameters.Select(p => new RowPropertyDescriptor(matrix, p, row, parameters.IndexOf(p))).ToArray());
            }

            PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties(Attribute[]? attributes)
            {
                // The attribute-filtered overload returns no properties whatever the filter.
                return PropertyDescriptorCollection.Empty;
            }

            object? ICustomTypeDescriptor.GetPropertyOwner(PropertyDescriptor? pd)
            {
                return this;
            }
        }

        private class RowPropertyDescriptor : PropertyDescriptor
        {
            private double[,] matrix;
            private int row;
            private int column;

            public RowPropertyDescriptor(double[,] matrix, string name, int row, int column)
                : base(name, null)
            {
                this.matrix = matrix;
                this.row = row;
                this.column = column;
            }

            public override Type ComponentType => typeof(MatrixRow);

            public override bool IsReadOnly => true;

            public override Type PropertyType => typeof(double);

            public override bool CanResetValue(object component)
            {
                return false;
            }

            /// <summary>
            /// The component argument is ignored; the cell is fixed by the row and column captured
            /// at construction.
            /// </summary>
            public override object? GetValue(object? component)
            {
                return matrix[row, column];
            }

            public override void ResetValue(object component)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Writes are refused, matching IsReadOnly.
            /// </summary>
            public override void SetValue(object? component, object? value)
            {
                throw new NotSupportedException();
            }

            public override bool ShouldSerializeValue(object component)
            {
                return false;
            }
        }
    }
}
