/*
 * An empty class that declares no members.
 */
namespace Administration.Data.Contracts;

public class ISqlAuthenticationProvider
{
}
