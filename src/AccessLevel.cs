/*
 * Two access levels: AdminOnly is 0, the default, and AdminAndUser is 1.
 */
namespace CysaFen
{
    public enum AccessLevel
    {
        AdminOnly,
        AdminAndUser
    }
}
