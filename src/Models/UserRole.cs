/*
 * Four user roles; an unset field defaults to 0, Pending.
 */
namespace PrileZo.Models;

public enum UserRole
{
    Pending,
    User,
    Admin,
    Owner
}
