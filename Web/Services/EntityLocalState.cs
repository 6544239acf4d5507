/*
 * Holds the local state kept for an entity, which is only its acknowledgement.
 */
using Web.Models;

namespace Web.Services
{
    public class EntityLocalState
    {
        public Acknowledgement Acknowledgement { get; set; }
    }
}
