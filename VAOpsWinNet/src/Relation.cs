/*
 * Links WPF elements into parent/child groups through two attached string properties that share a
 * key. Setting Parent or Child on an element with a non-blank key puts it in a static dictionary:
 * the first setting of a key creates its Relation, a Parent setting replaces the stored parent,
 * and a Child setting adds to the list. The two can be set in either order, and code then looks a
 * group up by key through TryGetRelation.
 */
using System.Collections.Generic;
using System.Windows;

namespace VAOpsWinNet
{
    /// <summary>
    /// Provides a parent-child linkage - backed by the corresponding attached DependencyProperties.
    /// </summary>
    public class Relation
    {
        /// <summary>
        /// Shared by all elements in the process; it grows until Clear is called.
        /// </summary>
        private static readonly Dictionary<string, Relation> _relations = new Dictionary<string, Relation>();

        /// <summary>
        /// The attached name is "Parent", taken from the instance property's name.
        /// </summary>
        public static readonly DependencyProperty ParentProperty = DependencyProperty.RegisterAttached(
            nameof(Parent),
            typeof(string),
            typeof(Relation),
            new PropertyMetadata(
                defaultValue: null,
                OnParentChanged
            )
        );

        public static readonly DependencyProperty ChildProperty = DependencyProperty.RegisterAttached(
            "Child",
            typeof(string),
            typeof(Relation),
            new PropertyMetadata(
                defaultValue: null,
                OnChildChanged
            )
        );

        public FrameworkElement Parent { get; set; }
        public List<FrameworkElement> Children { get; } = new List<FrameworkElement>();

        public static bool TryGetRelation(string key, out Relation relation)
        {
            return _relations.TryGetValue(key, out relation);
        }

        /// <summary>
        /// Drops all groups; elements keep their attached values, and only a later change to a key
        /// registers an element again.
        /// </summary>
        public static void Clear() => _relations?.Clear();

        public static void SetParent(UIElement element, string value) => element.SetValue(ParentProperty, value);
        public static string GetParent(UIElement element) => (string)element.GetValue(ParentProperty);

        private static void OnParentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Non-FrameworkElement targets and null or whitespace keys are ignored, so clearing
            // the value does not remove the element.
            if (d is FrameworkElement parent &&
                e.NewValue is string key &&
                !string.IsNullOrWhiteSpace(key))
            {
                lock (_relations)
                {
                    if (!_relations.ContainsKey(key))
                        _relations[key] = new Relation();

                    // A later parent for the same key replaces the earlier one.
                    _relations[key].Parent = parent;
                }
            }
        }

        public static void SetChild(UIElement element, string value) => element.SetValue(ChildProperty, value);
        public static string GetChild(UIElement element) => (string)element.GetValue(ChildProperty);

        private static void OnChildChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is FrameworkElement child &&
                e.NewValue is string key &&
                !string.IsNullOrWhiteSpace(key))
            {
                lock (_relations)
                {
                    if (!_relations.ContainsKey(key))
                        _relations[key] = new Relation();

                    // Nothing is removed, so a child whose key changes remains in the old key's
                    // list as well.
                    _relations[key].Children.Add(child);
                }
            }
        }
    }
}
