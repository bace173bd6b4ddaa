/*
 * Holds a case-sensitive map from route names to definitions, each a factory delegate plus an
 * optional parameter type. The Map overloads validate the name, reject duplicates and return the
 * table for chaining, and the generic ones wrap typed construction, including a reflection path
 * that picks a constructor at navigation time. NavigationStack calls Resolve, then
 * ValidateParameter, then Factory on the chosen definition.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace JalleDor.UI;

/// <summary>Maps route names to component factories plus optional parameter types.</summary>
public sealed class RouteTable
{
    /// <summary>
    /// Ordinal comparison, so "Home" and "home" are separate routes.
    /// </summary>
    private readonly Dictionary<string, RouteDefinition> _routes = new(StringComparer.Ordinal);

    public IEnumerable<string> RouteNames => _routes.Keys;

    /// <summary>Registers <typeparamref name="TPage" /> with no parameter; pushing this route without a parameter works, with one throws.</summary>
    public RouteTable Map<TPage>(string name)
        where TPage : Component, new()
    {
        ValidateName(name);
        // With no parameter type, ValidateParameter rejects any non-null argument before this
        // factory, which ignores its input, runs.
        Add(name, new RouteDefinition(name, null, _ => new TPage()));
        return this;
    }

    /// <summary>Registers <typeparamref name="TPage" /> that takes a typed parameter. A public constructor <c>(TArgs args)</c> wins, then the public parameterless constructor; pages with neither need the factory overload.</summary>
    public RouteTable Map<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)] TPage, TArgs>(string name)
        where TPage : Component
    {
        ValidateName(name);
        // Reflection runs on every navigation, not at registration, so a page without a usable
        // constructor fails only when pushed.
        Add(name, new RouteDefinition(name, typeof(TArgs), args => CreatePage<TPage, TArgs>(args)));
        return this;
    }

    /// <summary>Registers <typeparamref name="TPage" /> that takes a typed parameter and constructs from a factory delegate.</summary>
    public RouteTable Map<TPage, TArgs>(string name, Func<TArgs, TPage> factory)
        where TPage : Component
    {
        ValidateName(name);
        if (factory == null) throw new ArgumentNullException(nameof(factory));
        // ValidateParameter runs first, so the cast only meets null or an instance of TArgs, and
        // null reaches here only for reference or nullable types.
        Add(name, new RouteDefinition(name, typeof(TArgs), args => factory((TArgs)args!)));
        return this;
    }

    /// <summary>Registers a route from an untyped factory and optional runtime parameter type.</summary>
    public RouteTable Map(string name, Func<object?, Component> factory, Type? parameterType = null)
    {
        ValidateName(name);
        if (factory == null) throw new ArgumentNullException(nameof(factory));
        // An open generic type cannot be checked against instances, so it is refused at
        // registration.
        ValidateParameterType(parameterType);
        Add(name, new RouteDefinition(name, parameterType, factory));
        return this;
    }

    /// <summary>
    /// Returns false for null instead of throwing, unlike Resolve.
    /// </summary>
    public bool Contains(string name) => name != null && _routes.ContainsKey(name);

    internal RouteDefinition Resolve(string route)
    {
        // An empty name is an argument error, while an unknown name is a NavigationException.
        if (string.IsNullOrEmpty(route)) throw new ArgumentException("Route name cannot be null or empty.", nameof(route));
        return _routes.TryGetValue(route, out RouteDefinition? definition)
               ? definition
               : throw new NavigationException($"Route '{route}' is not registered.");
    }

    private void Add(string name, RouteDefinition definition)
    {
        // Duplicates throw instead of overwriting, so each name keeps its first registration.
        if (_routes.ContainsKey(name)) throw new ArgumentException($"Route '{name}' is already registered.", nameof(name));
        _routes.Add(name, definition);
    }

    private static void ValidateName(string name)
    {
        // Blank names are refused here, so they can never be resolved later.
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Route name cannot be null, empty or whitespace.", nameof(name));
    }

    private static void ValidateParameterType(Type? parameterType)
    {
        if (parameterType != null && parameterType.ContainsGenericParameters)
            throw new ArgumentException("Route parameter type cannot be an open generic type.", nameof(parameterType));
    }

    private static TPage CreatePage<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)] TPage, TArgs>(object? args)
        where TPage : Component
    {
        Type type = typeof(TPage);
        // Looks for an exact public constructor taking TArgs; for Map<DetailPage, int>,
        // DetailPage(int) receives the boxed value, otherwise DetailPage() runs and the parameter
        // is dropped.
        ConstructorInfo? parameterized = type.GetConstructor(new[] { typeof(TArgs) });
        try
        {
            if (parameterized != null) return (TPage)parameterized.Invoke(new object?[] { args })!;
            ConstructorInfo? parameterless = type.GetConstructor(Type.EmptyTypes);
            if (parameterless != null) return (TPage)parameterless.Invoke(null)!;
        }
        catch (TargetInvocationException ex) when (ex.InnerException != null)
        {
            // Preserve the page constructor failure rather than leaking reflection's wrapper.
            throw new NavigationException($"The constructor of page '{type.FullName}' threw an exception.", ex.InnerException);
        }

        // Reached only when neither constructor exists.
        throw new NavigationException($"Page '{type.FullName}' needs a public constructor, or the route must be registered with a factory.");
    }

    /// <summary>
    /// An immutable registration record; Name feeds the validation error messages.
    /// </summary>
    internal sealed class RouteDefinition
    {
        public RouteDefinition(string name, Type? parameterType, Func<object?, Component> factory)
        {
            Name = name;
            ParameterType = parameterType;
            Factory = factory;
        }

        public string Name { get; }
        public Type? ParameterType { get; }
        public Func<object?, Component> Factory { get; }

        /// <summary>
        /// Cases in order: no declared type accepts only null; null with a declared type passes
        /// unless it is a non-nullable value type; anything else must be an instance of the type.
        /// With int, null throws, a boxed 5 passes and a string throws.
        /// </summary>
        public void ValidateParameter(object? parameter)
        {
            if (ParameterType == null)
            {
                if (parameter != null)
                    throw new ArgumentException($"Route '{Name}' does not accept a navigation parameter.", nameof(parameter));
                return;
            }

            if (parameter == null)
            {
                if (ParameterType.IsValueType && Nullable.GetUnderlyingType(ParameterType) == null)
                    throw new ArgumentException($"Route '{Name}' requires a non-null {ParameterType.Name} parameter.", nameof(parameter));
                return;
            }

            if (!ParameterType.IsInstanceOfType(parameter))
                throw new ArgumentException($"Route '{Name}' requires parameter type '{ParameterType.FullName}', got '{parameter.GetType().FullName}'.", nameof(parameter));
        }
    }
}
