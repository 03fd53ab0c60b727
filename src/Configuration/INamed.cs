/*
 * Exposes a configuration path and a name; ActionConfig implements it.
 */
namespace Fenbeno.Connectors.SelriTo.Configuration
{
    public interface INamed
    {
        string ConfigPath { get; set; }

        string Name { get; set; }
    }

}
