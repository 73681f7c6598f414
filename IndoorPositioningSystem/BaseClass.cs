/*
 * Base for serializable model objects that carry a uint identifier and a change flag. Setters pass
 * through SetProperty, which stores only a differing value, raises a property change and sets the
 * flag. ClearHasChanged resets the flag. Equals compares only Identifier.
 */
using Racelogic.Utilities;
using System;
using System.Runtime.Serialization;
using System.Runtime.CompilerServices;

namespace IndoorPositioningSystem
{
    [DataContract]
    public abstract class BaseClass : BasePropertyChanged, IHasChanged, IIdentifier, IEquatable<BaseClass>
    {
        private uint identifier;

        public virtual bool HasChanged
        {
            get => hasChanged;
            protected internal set => hasChanged = value;
        }

        [DataMember]
        public virtual uint Identifier
        {
            get => identifier;
            set => SetProperty(ref identifier, value, ref hasChanged);
        }

        public bool Equals(BaseClass other) => Identifier == other.Identifier;

        public virtual void ClearHasChanged() => HasChanged = false;

        protected internal virtual void SetProperty<T>(ref T property, T value, ref bool hasChanged, [CallerMemberName] string propertyName = null)
        {
            // A null value counts as a change only if the stored value is non-null. Otherwise,
            // Equals decides. Two nulls leave everything untouched.
            if (((value == null) && (property != null)) || ((value != null) && (value.Equals(property) == false)))
            {
                property = value;
                RaisePropertyChanged(propertyName);
                hasChanged = true;
            }
        }

        protected internal bool hasChanged = false;
    }
}
