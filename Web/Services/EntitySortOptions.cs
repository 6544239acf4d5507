/*
 * Holds up to three sort fields, applied in order.
 */
namespace Web.Services
{
    public class EntitySortOptions
    {
         public static EntitySortOptions Default 
         { 
             get
             {
                // Only the first field is set; the other two keep the enum's default value.
                return new EntitySortOptions { FirstSort = EntitySortField.LastChange };
             } 
         }
        public EntitySortField FirstSort { get; set; }
        public EntitySortField SecondSort { get; set; }
        public EntitySortField ThirdSort { get; set; }
    }
}
