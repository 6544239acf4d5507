/*
 * Holds the id and name shared by entity settings.
 */
namespace Web.Services
{
    public class EntitySettings
    {
        public string Id { get; set; }
        public string Name { get; set; }

        public override string ToString()
        {
            // With both null this returns "Id: , Name: ".
            return $"Id: {Id}, Name: {Name}";
        }
    }
}
