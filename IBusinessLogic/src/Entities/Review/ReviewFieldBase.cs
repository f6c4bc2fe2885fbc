using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Resources.Types;

namespace IBusinessLogic.Entities.Review
{
    /// <summary>
    /// What every review field has: the variable it fills in the patterns, its header, whether the
    /// user must or may fill it in and how long its value is kept. Fields sort by header.
    /// </summary>
    public abstract class ReviewFieldBase : IReviewField
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private string _header;
        public string Header
        {
            get => _header;
            set { _header = value; NotifyPropertyChanged(); }
        }

        public bool Mandatory { get; set; }

        public bool Editable { get; set; }

        public PersistenceType Persistent { get; set; }

        public string Variable { get; set; }

        private bool _valid = true;
        public bool Valid
        {
            get => _valid;
            set { _valid = value; NotifyPropertyChanged(); }
        }

        /// <summary>
        /// A mandatory field the user has not filled in yet.
        /// </summary>
        public bool InputRequired => Mandatory && string.IsNullOrEmpty(ValueToString());

        /// <summary>
        /// The value is still the default one.
        /// </summary>
        public abstract bool IsPristine { get; }

        public abstract string ValueToString(string format = null);

        public abstract void SetValue(object value);

        public abstract void ResetValue();

        public IReviewField DeepCopy()
        {
            var copy = (ReviewFieldBase)MemberwiseClone();
            copy.PropertyChanged = null;
            return copy;
        }

        public void Validate()
        {
            Valid = !InputRequired;
        }

        public int CompareTo(object obj)
        {
            return string.Compare(Header, (obj as IReviewField)?.Header, StringComparison.InvariantCultureIgnoreCase);
        }

        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
