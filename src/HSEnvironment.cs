/*
 * Names the server environments a user can sign in against, from development through production.
 */
namespace Updater
{
    public enum HSEnvironment
    {
        Development = 0,
        QA = 1,
        Staging = 2,
        LiveDB = 3,
        Production = 4,
    }
}
