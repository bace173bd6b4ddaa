// Namespaces some files import though nothing in them is used yet.
namespace JalleDor.Text.OpenType.Model { }
namespace JalleDor.Text.OpenType.Layout.Model { }
