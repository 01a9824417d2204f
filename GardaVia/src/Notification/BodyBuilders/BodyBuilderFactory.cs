using System;
using System.Collections.Generic;
using System.Linq;
using GardaVia.Notification.Abstractions;

namespace GardaVia.Notification.BodyBuilders;
/// <summary>
/// Factory class to create instances of <see cref="INotificationBodyBuilder"/>
/// based on a provided name or all available body builders.
/// </summary>
public class BodyBuilderFactory : IBodyBuilderFactory
{
    /// <summary>
    /// Collection of body builders.
    /// </summary>
    private readonly IEnumerable<INotificationBodyBuilder> _bodyBuilders;

    /// <summary>
    /// Initializes a new instance of the <see cref="BodyBuilderFactory"/> class.
    /// </summary>
    /// <param name="bodyBuilders">The collection of body builders.</param>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="bodyBuilders"/> is null.</exception>
    public BodyBuilderFactory(IEnumerable<INotificationBodyBuilder> bodyBuilders)
    {
        // A null collection fails here at construction rather than on the first lookup.
        _bodyBuilders = bodyBuilders ?? throw new ArgumentNullException(nameof(bodyBuilders));
    }

    /// <summary>
    /// Creates an instance of <see cref="INotificationBodyBuilder"/> based on the specified name.
    /// If a name is provided, attempts to find and return the corresponding body builder.
    /// </summary>
    /// <param name="name">The name of the body builder to create.</param>
    /// <returns>An instance of <see cref="INotificationBodyBuilder"/> with the specified name, or null if none is registered.</returns>
    /// <exception cref="ArgumentException">Thrown when <paramref name="name"/> is null or empty.</exception>
    public INotificationBodyBuilder Create(string name)
    {
        // Whitespace-only names are rejected as well as null and empty, so " " throws instead of
        // matching nothing.
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Body builder name cannot be null or empty.", nameof(name));
        }

        // Matching ignores case, so "html" finds the builder named "Html". If two builders share a
        // name, the first one registered wins. An unknown name gives null, not an exception.
        return _bodyBuilders.FirstOrDefault(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Creates and returns a collection of all available instances of <see cref="INotificationBodyBuilder"/>.
    /// </summary>
    /// <returns>
    /// A collection of instances of <see cref="INotificationBodyBuilder"/> that are available.
    /// </returns>
    public IEnumerable<INotificationBodyBuilder> CreateAll()
    {
        // Returns the injected sequence itself, not a copy, so callers see exactly what was
        // registered.
        return _bodyBuilders;
    }
}
