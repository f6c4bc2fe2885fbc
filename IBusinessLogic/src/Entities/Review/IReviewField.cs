/*
 * Declares a review field with a header, mandatory, editable and valid flags, a persistence type
 * and a variable name, plus methods to set, reset, validate, format and copy its value. It extends
 * IComparable, so fields can be sorted.
 */
using System;
using System.ComponentModel;
using Resources.Types;

namespace IBusinessLogic.Entities.Review
{
    public interface IReviewField : INotifyPropertyChanged, IComparable
    {
        string Header { get; set; }
        bool Mandatory { get; set; }
        bool Editable { get; set; }
        PersistenceType Persistent { get; set; }
        bool InputRequired { get; }
        string Variable { get; set; }
        bool IsPristine { get;}
        bool Valid { get; set; }

        string ValueToString(string format = null);

        IReviewField DeepCopy();

        /// <summary>
        /// Takes an untyped object, so each implementation decides which value types it accepts.
        /// </summary>
        void SetValue(Object value);
        void ResetValue();

        void Validate();
    }
}
