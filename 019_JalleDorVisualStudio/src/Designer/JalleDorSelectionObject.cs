using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace JalleDor.VisualStudio.Designer
{
    /// <summary>
    /// What the Properties window shows for the design surface's selection: the inspected
    /// element's facts, read-only under "Element", and the component's live props under "Props".
    /// Editing a prop calls setProp, which the surface sends through its ordered command queue.
    /// </summary>
    public sealed class JalleDorSelectionObject : CustomTypeDescriptor
    {
        private readonly JalleDorInspectSnapshot _snapshot;
        private readonly List<JalleDorLivePropItem> _props;
        private readonly Action<string, string> _setProp;

        public JalleDorSelectionObject(JalleDorInspectSnapshot snapshot, List<JalleDorLivePropItem> props, Action<string, string> setProp)
        {
            _snapshot = snapshot;
            // Copied, because the surface clears and refills its list on every frame.
            _props = new List<JalleDorLivePropItem>(props);
            _setProp = setProp;
        }

        public override string GetClassName() => _snapshot?.Found == true ? "<" + _snapshot.Tag + ">" : "JalleDor Preview";

        public override string GetComponentName() => _snapshot?.Found == true ? _snapshot.ComponentName : null;

        public override object GetPropertyOwner(PropertyDescriptor pd) => this;

        public override PropertyDescriptorCollection GetProperties() => GetProperties(null);

        public override PropertyDescriptorCollection GetProperties(Attribute[] attributes)
        {
            var list = new List<PropertyDescriptor>();
            // A missing or empty hit shows only the props.
            if (_snapshot?.Found == true)
            {
                foreach (var p in typeof(JalleDorInspectSnapshot).GetProperties().Where(p => p.Name != nameof(JalleDorInspectSnapshot.Found)))
                {
                    list.Add(new ValueDescriptor(p.Name, "Element", () => Convert.ToString(p.GetValue(_snapshot), CultureInfo.InvariantCulture), null));
                }
            }

            foreach (var item in _props)
            {
                list.Add(new ValueDescriptor(item.Name, "Props", () => item.CurrentValue, v =>
                {
                    // Shown at once; the next frame settles the value the component really took.
                    item.CurrentValue = v;
                    _setProp?.Invoke(item.Name, v);
                }));
            }

            return new PropertyDescriptorCollection(list.ToArray());
        }

        /// <summary>A string-valued row; read-only when it has no setter.</summary>
        private sealed class ValueDescriptor : PropertyDescriptor
        {
            private readonly Func<string> _get;
            private readonly Action<string> _set;

            public ValueDescriptor(string name, string category, Func<string> get, Action<string> set)
                : base(name, new Attribute[] { new CategoryAttribute(category) })
            {
                _get = get;
                _set = set;
            }

            public override Type ComponentType => typeof(JalleDorSelectionObject);
            public override bool IsReadOnly => _set == null;
            public override Type PropertyType => typeof(string);
            public override bool CanResetValue(object component) => false;
            public override object GetValue(object component) => _get();
            public override void ResetValue(object component) { }
            public override void SetValue(object component, object value) => _set?.Invoke(Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty);
            public override bool ShouldSerializeValue(object component) => false;
        }
    }
}
