/*
 * Sort keys for entity lists; Display attributes label None as "-" and LastChange as "Last
 * change".
 */
using System.ComponentModel.DataAnnotations;

namespace Jalrivan.Entities.Common.V1;

public enum EntitySortField
{
    [Display(Name = "-")]
    None = 0,

    Type = 1,

    Status = 2,

    Name = 3,
    
    [Display(Name = "Last change")]
    LastChange = 4,

    Category = 5
}
