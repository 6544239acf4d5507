/*
 * Generic contract pairing settable content with a settable long revision number.
 */
namespace Jalrivan.Entities.Common.V1;

public interface IRevisioned<T>
{
    T Content { get; set; }
    long Revision { get; set; }
}
