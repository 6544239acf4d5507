/*
 * Roles numbered 1, 5 and 10 have no 0 member, so default(TeamRole) matches no name.
 */
using System;

namespace Jalrivan.Entities.Teams;

public enum TeamRole
{
    User = 1,
    Administrator = 5,

    [Obsolete]
    Owner = 10
}
