/*
 * Stores and retrieves typed objects by string key; every call also takes an encryption phrase.
 */
namespace Core.DataAccess
{
    public interface IDataStorageService
    {
        bool StoreObject<T>(T objectToSave, string key, string encryptionPhrase);
        T RetrieveObject<T>(string key, string encryptionPhrase);
    }
}
