/*
 * Entity type listed under Entities\Bitcoin in the resources window, with one Address string that
 * starts empty.
 */
using RenneTor.Editor;

namespace RenneTor
{
    /// <summary>
    /// Defines a Entity_BitcoinAddress.
    /// </summary>
    [AddToResourcesWindow(@"Entities\Bitcoin\Bitcoin Address", 10)]
    public class Entity_BitcoinAddress : Component_Entity
    {
        public string Address { get; set; } = "";
    }
}
