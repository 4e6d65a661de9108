/*
 * Contract for loading, saving and clearing one stored identifier-and-password pair.
 */
namespace evvoVel.Services
{
    public interface IRememberedLoginService
    {
        RememberedLogin Load();

        void Save(string identifier, string password);

        void Clear();
    }
}
