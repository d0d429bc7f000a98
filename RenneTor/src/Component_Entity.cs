namespace RenneTor
{
    /// <summary>
    /// An entity of the analysis graph; Identifier ties it to its record, such as "LocalStorage:42".
    /// </summary>
    public class Component_Entity : Component_ObjectInSpace
    {
        public string Identifier { get; set; } = "";
    }
}
