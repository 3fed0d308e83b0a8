// Stand-in for Xamarin.Forms' bindable object system (BindableObject, BindableProperty, Binding, Command):
// values, property-changed callbacks, inherited BindingContext and bindings following INotifyPropertyChanged.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace Xamarin.Forms
{
    public enum BindingMode { Default, TwoWay, OneWay, OneWayToSource, OneTime }

    public delegate void BindingPropertyChangedDelegate(BindableObject bindable, object oldValue, object newValue);
    public delegate void BindingPropertyChangedDelegate<in TPropertyType>(BindableObject bindable, TPropertyType oldValue, TPropertyType newValue);
    public delegate void BindingPropertyChangingDelegate(BindableObject bindable, object oldValue, object newValue);
    public delegate bool ValidateValueDelegate(BindableObject bindable, object value);
    public delegate bool ValidateValueDelegate<in TPropertyType>(BindableObject bindable, TPropertyType value);
    public delegate object CoerceValueDelegate(BindableObject bindable, object value);
    public delegate object CreateDefaultValueDelegate(BindableObject bindable);

    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    public sealed class BindableProperty
    {
        public string PropertyName { get; private set; }
        public Type ReturnType { get; private set; }
        public Type DeclaringType { get; private set; }
        public object DefaultValue { get; private set; }
        public BindingMode DefaultBindingMode { get; private set; }
        public bool IsReadOnly { get; private set; }
        internal BindingPropertyChangedDelegate PropertyChanged;
        internal BindingPropertyChangingDelegate PropertyChanging;
        internal ValidateValueDelegate ValidateValue;
        internal CoerceValueDelegate CoerceValue;
        internal CreateDefaultValueDelegate DefaultValueCreator;

        public static BindableProperty Create(string propertyName, Type returnType, Type declaringType, object defaultValue = null, BindingMode defaultBindingMode = BindingMode.OneWay,
            ValidateValueDelegate validateValue = null, BindingPropertyChangedDelegate propertyChanged = null, BindingPropertyChangingDelegate propertyChanging = null,
            CoerceValueDelegate coerceValue = null, CreateDefaultValueDelegate defaultValueCreator = null)
        {
            // Xamarin.Forms throws on a null property name, return type or declaring type, and on
            // a non-null default value that is not of the return type; this Create checks none of
            // these.
            if (defaultValue == null && returnType.IsValueType && Nullable.GetUnderlyingType(returnType) == null)
                defaultValue = Activator.CreateInstance(returnType);
            return new BindableProperty
            {
                PropertyName = propertyName, ReturnType = returnType, DeclaringType = declaringType, DefaultValue = defaultValue,
                DefaultBindingMode = defaultBindingMode == BindingMode.Default ? BindingMode.OneWay : defaultBindingMode,
                ValidateValue = validateValue, PropertyChanged = propertyChanged, PropertyChanging = propertyChanging,
                CoerceValue = coerceValue, DefaultValueCreator = defaultValueCreator
            };
        }

        public static BindableProperty Create<TDeclarer, TPropertyType>(Expression<Func<TDeclarer, TPropertyType>> getter, TPropertyType defaultValue,
            BindingMode defaultBindingMode = BindingMode.OneWay, ValidateValueDelegate<TPropertyType> validateValue = null,
            BindingPropertyChangedDelegate<TPropertyType> propertyChanged = null) where TDeclarer : BindableObject
        {
            var member = (MemberExpression)getter.Body;
            ValidateValueDelegate validate = null;
            if (validateValue != null)
                validate = (b, v) => validateValue(b, (TPropertyType)v);
            BindingPropertyChangedDelegate changed = null;
            if (propertyChanged != null)
                changed = (b, o, n) => propertyChanged(b, (TPropertyType)o, (TPropertyType)n);
            return Create(member.Member.Name, typeof(TPropertyType), typeof(TDeclarer), defaultValue, defaultBindingMode, validate, changed);
        }

        public static BindableProperty CreateAttached(string propertyName, Type returnType, Type declaringType, object defaultValue, BindingMode defaultBindingMode = BindingMode.OneWay,
            ValidateValueDelegate validateValue = null, BindingPropertyChangedDelegate propertyChanged = null)
        {
            return Create(propertyName, returnType, declaringType, defaultValue, defaultBindingMode, validateValue, propertyChanged);
        }

        public static BindablePropertyKey CreateReadOnly(string propertyName, Type returnType, Type declaringType, object defaultValue, BindingMode defaultBindingMode = BindingMode.OneWayToSource,
            ValidateValueDelegate validateValue = null, BindingPropertyChangedDelegate propertyChanged = null)
        {
            var p = Create(propertyName, returnType, declaringType, defaultValue, defaultBindingMode, validateValue, propertyChanged);
            p.IsReadOnly = true;
            return new BindablePropertyKey(p);
        }
    }

    public sealed class BindablePropertyKey
    {
        internal BindablePropertyKey(BindableProperty property) { BindableProperty = property; }
        public BindableProperty BindableProperty { get; private set; }
    }

    public abstract class BindableObject : INotifyPropertyChanged
    {
        public static readonly BindableProperty BindingContextProperty = BindableProperty.Create("BindingContext", typeof(object), typeof(BindableObject), null);

        readonly Dictionary<BindableProperty, object> values = new Dictionary<BindableProperty, object>();
        readonly Dictionary<BindableProperty, BindingExpression> bindings = new Dictionary<BindableProperty, BindingExpression>();
        internal readonly HashSet<BindableProperty> LocallySet = new HashSet<BindableProperty>();
        internal readonly Dictionary<BindableProperty, string> DynamicResources = new Dictionary<BindableProperty, string>();
        bool contextSetLocally;

        public event PropertyChangedEventHandler PropertyChanged;
        public event PropertyChangingEventHandler PropertyChanging;
        public event EventHandler BindingContextChanged;

        public object BindingContext
        {
            get { return GetValue(BindingContextProperty); }
            set
            {
                contextSetLocally = value != null;
                SetBindingContextCore(value);
            }
        }

        internal void SetInheritedBindingContext(object context)
        {
            if (contextSetLocally)
                return;
            SetBindingContextCore(context);
        }

        void SetBindingContextCore(object value)
        {
            object old = GetValue(BindingContextProperty);
            values[BindingContextProperty] = value;
            if (ReferenceEquals(old, value))
                return;
            OnPropertyChanged("BindingContext");
            OnBindingContextChanged();
        }

        protected virtual void OnBindingContextChanged()
        {
            foreach (var b in new List<BindingExpression>(bindings.Values))
                b.Apply();
            var handler = BindingContextChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        public object GetValue(BindableProperty property)
        {
            object value;
            if (values.TryGetValue(property, out value))
                return value;
            if (property.DefaultValueCreator != null)
            {
                value = property.DefaultValueCreator(this);
                values[property] = value;
                return value;
            }
            return property.DefaultValue;
        }

        /// <summary>
        /// A property made by CreateReadOnly is set here like any other. Xamarin.Forms instead
        /// throws InvalidOperationException when a read-only property is set without its
        /// BindablePropertyKey.
        /// </summary>
        public void SetValue(BindableProperty property, object value)
        {
            BindingExpression b;
            if (bindings.TryGetValue(property, out b))
            {
                if (b.Mode == BindingMode.OneWay || b.Mode == BindingMode.OneTime)
                    RemoveBinding(property);
            }
            DynamicResources.Remove(property);
            LocallySet.Add(property);
            SetValueCore(property, value, false);
        }

        public void SetValue(BindablePropertyKey key, object value)
        {
            SetValue(key.BindableProperty, value);
        }

        internal void SetValueFromStyle(BindableProperty property, object value)
        {
            if (LocallySet.Contains(property) || bindings.ContainsKey(property))
                return;
            SetValueCore(property, value, false);
        }

        internal void SetValueCore(BindableProperty property, object value, bool fromBinding)
        {
            if (property == BindingContextProperty)
            {
                BindingContext = value;
                return;
            }
            value = ValueConverter.ConvertTo(value, property.ReturnType);
            if (property.ValidateValue != null && !property.ValidateValue(this, value))
                throw new ArgumentException("Value was an invalid value for " + property.PropertyName, "value");
            if (property.CoerceValue != null)
                value = property.CoerceValue(this, value);
            object old = GetValue(property);
            if (Equals(old, value))
            {
                values[property] = value;
                return;
            }
            if (property.PropertyChanging != null)
                property.PropertyChanging(this, old, value);
            OnPropertyChanging(property.PropertyName);
            values[property] = value;
            OnPropertyChanged(property.PropertyName);
            if (property.PropertyChanged != null)
                property.PropertyChanged(this, old, value);
            BindingExpression b;
            if (!fromBinding && bindings.TryGetValue(property, out b))
                b.PushBack(value);
        }

        public void ClearValue(BindableProperty property)
        {
            // Clearing here raises neither the PropertyChanging event nor the property's changing
            // callback, and a read-only property is cleared as well. Xamarin.Forms raises both
            // before the value goes, and throws InvalidOperationException for a read-only
            // property.
            LocallySet.Remove(property);
            object old = GetValue(property);
            values.Remove(property);
            if (!Equals(old, property.DefaultValue))
            {
                OnPropertyChanged(property.PropertyName);
                if (property.PropertyChanged != null)
                    property.PropertyChanged(this, old, property.DefaultValue);
            }
        }

        public bool IsSet(BindableProperty property)
        {
            return values.ContainsKey(property);
        }

        public void SetBinding(BindableProperty targetProperty, BindingBase binding)
        {
            RemoveBinding(targetProperty);
            // The cast throws InvalidCastException for any BindingBase other than Binding, and
            // null arguments are not rejected up front. Xamarin.Forms accepts its other
            // BindingBase kinds and throws ArgumentNullException for a null property or binding.
            var expr = new BindingExpression(this, targetProperty, (Binding)binding);
            bindings[targetProperty] = expr;
            expr.Apply();
        }

        public void RemoveBinding(BindableProperty property)
        {
            BindingExpression b;
            if (bindings.TryGetValue(property, out b))
            {
                b.Unhook();
                bindings.Remove(property);
            }
        }

        internal void SetDynamicResource(BindableProperty property, string key)
        {
            DynamicResources[property] = key;
            LocallySet.Add(property);
            ResolveDynamicResources();
        }

        internal virtual object FindResource(string key)
        {
            return ResourceLookup.FromApplication(key);
        }

        internal void ResolveDynamicResources()
        {
            foreach (var pair in new List<KeyValuePair<BindableProperty, string>>(DynamicResources))
            {
                object value = FindResource(pair.Value);
                if (value != null)
                    SetValueCore(pair.Key, value, false);
            }
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        protected virtual void OnPropertyChanging([CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanging;
            if (handler != null)
                handler(this, new PropertyChangingEventArgs(propertyName));
        }

        protected void UnapplyBindings()
        {
            foreach (var b in bindings.Values)
                b.Unhook();
        }
    }

    public static class BindableObjectExtensions
    {
        public static void SetBinding(this BindableObject self, BindableProperty targetProperty, string path, BindingMode mode = BindingMode.Default,
            IValueConverter converter = null, string stringFormat = null)
        {
            self.SetBinding(targetProperty, new Binding(path, mode, converter, null, stringFormat));
        }
    }

    public abstract class BindingBase
    {
        public BindingMode Mode { get; set; }
        public string StringFormat { get; set; }
    }

    public sealed class Binding : BindingBase
    {
        public const string SelfPath = ".";

        public Binding() { Path = SelfPath; }

        public Binding(string path, BindingMode mode = BindingMode.Default, IValueConverter converter = null, object converterParameter = null,
            string stringFormat = null, object source = null)
        {
            Path = path;
            Mode = mode;
            Converter = converter;
            ConverterParameter = converterParameter;
            StringFormat = stringFormat;
            Source = source;
        }

        public string Path { get; set; }
        public IValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }
        public object Source { get; set; }
    }

    // One binding applied to one target property: follows INotifyPropertyChanged along its path.
    sealed class BindingExpression
    {
        readonly BindableObject target;
        readonly BindableProperty property;
        readonly Binding binding;
        readonly List<INotifyPropertyChanged> hooked = new List<INotifyPropertyChanged>();
        object leaf;
        PropertyInfo leafProperty;
        bool applying;

        public BindingExpression(BindableObject target, BindableProperty property, Binding binding)
        {
            this.target = target;
            this.property = property;
            this.binding = binding;
        }

        public BindingMode Mode
        {
            get { return binding.Mode == BindingMode.Default ? property.DefaultBindingMode : binding.Mode; }
        }

        string[] Parts
        {
            get
            {
                var path = (binding.Path ?? "").Trim();
                if (path == "" || path == Binding.SelfPath)
                    return new string[0];
                // The path is split only on dots, so an indexer step such as Items[0] finds no
                // property and the walk ends at null. Without a converter the target then gets its
                // default value, whereas Xamarin.Forms resolves indexers in binding paths.
                return path.Split('.');
            }
        }

        public void Apply()
        {
            Unhook();
            object source = binding.Source ?? target.BindingContext;
            object current = source;
            leaf = null;
            leafProperty = null;
            var parts = Parts;
            for (int i = 0; i < parts.Length && current != null; i++)
            {
                Hook(current);
                var prop = current.GetType().GetRuntimeProperty(parts[i].Trim());
                if (prop == null)
                {
                    current = null;
                    break;
                }
                if (i == parts.Length - 1)
                {
                    leaf = current;
                    leafProperty = prop;
                }
                current = prop.GetValue(current);
            }
            if (Mode == BindingMode.OneWayToSource)
                return;
            if (source == null && binding.Converter == null)
            {
                Set(null);
                return;
            }
            object value = current;
            if (binding.Converter != null)
                value = binding.Converter.Convert(value, property.ReturnType, binding.ConverterParameter, CultureInfo.CurrentUICulture);
            if (binding.StringFormat != null && value != null)
                value = string.Format(binding.StringFormat, value);
            Set(value);
        }

        void Set(object value)
        {
            applying = true;
            try
            {
                target.SetValueCore(property, value ?? property.DefaultValue, true);
            }
            finally
            {
                applying = false;
            }
        }

        void Hook(object o)
        {
            var npc = o as INotifyPropertyChanged;
            if (npc == null)
                return;
            npc.PropertyChanged += OnSourceChanged;
            hooked.Add(npc);
        }

        public void Unhook()
        {
            foreach (var npc in hooked)
                npc.PropertyChanged -= OnSourceChanged;
            hooked.Clear();
        }

        void OnSourceChanged(object sender, PropertyChangedEventArgs e)
        {
            if (applying)
                return;
            if (Mode == BindingMode.OneTime || Mode == BindingMode.OneWayToSource)
                return;
            var name = e.PropertyName;
            if (string.IsNullOrEmpty(name) || Array.Exists(Parts, p => p.Trim() == name) || name.StartsWith("Item[", StringComparison.Ordinal))
                Apply();
        }

        public void PushBack(object value)
        {
            if (applying || (Mode != BindingMode.TwoWay && Mode != BindingMode.OneWayToSource))
                return;
            if (leafProperty == null || leaf == null || !leafProperty.CanWrite)
                return;
            if (binding.Converter != null)
                value = binding.Converter.ConvertBack(value, leafProperty.PropertyType, binding.ConverterParameter, CultureInfo.CurrentUICulture);
            object converted;
            try
            {
                converted = ValueConverter.ConvertTo(value, leafProperty.PropertyType);
            }
            catch (Exception e) when (e is FormatException || e is OverflowException)
            {
                return; // as Xamarin.Forms: a value that does not convert leaves the source as it is
            }
            applying = true;
            try
            {
                leafProperty.SetValue(leaf, converted);
            }
            finally
            {
                applying = false;
            }
        }
    }

    public sealed class Command : ICommand
    {
        readonly Action<object> execute;
        readonly Func<object, bool> canExecute;

        /// <summary>
        /// A null execute is accepted here and only fails once Execute runs, and a null canExecute
        /// counts as always executable. Xamarin.Forms throws ArgumentNullException in the
        /// constructor for either.
        /// </summary>
        public Command(Action<object> execute) { this.execute = execute; }
        public Command(Action execute) : this(o => execute()) { }
        public Command(Action<object> execute, Func<object, bool> canExecute) { this.execute = execute; this.canExecute = canExecute; }
        public Command(Action execute, Func<bool> canExecute) : this(o => execute(), o => canExecute()) { }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return canExecute == null || canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            execute(parameter);
        }

        public void ChangeCanExecute()
        {
            var handler = CanExecuteChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }
}
