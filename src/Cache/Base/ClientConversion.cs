/*
 * Contracts for moving data between cache objects and client objects in three forms: plain, per
 * language, and partial by a state byte, each for one object or for an array. ToClient reports
 * success as a bool and hands the result out, while FromClient stores client data into the cache
 * object.
 */
namespace CCServerProxies.Cache.Base
{
    // Client conversion
    internal interface ISimpleObjectConversion<TClientObj>
    {
        bool ToClient(out TClientObj obj);
        void FromClient(TClientObj obj);
    }

    internal interface IPartialObjectConversion<TClientObj>
    {
        /// <summary>
        /// missingState reports the state bits that could not be served. The list adapter in
        /// CacheObjectList discards it, and on the way in it passes its own state byte as objState.
        /// </summary>
        bool ToClient(string lang, byte requestState, out TClientObj obj, out byte missingState);
        void FromClient(string lang, TClientObj obj, byte objState);
    }

    internal interface IMultiLanguageObjectConversion<TClientObj>
    {
        bool ToClient(string lang, out TClientObj obj);
        void FromClient(string lang, TClientObj obj);
    }

    // Interface conversion
    internal interface ISimpleObjectCollectionConversion<TClientObj>
    {
        bool ToClient(out TClientObj[] objs, bool isFully);
        void FromClient(TClientObj[] objs, bool isFully);
    }

    internal interface IPartialObjectCollectionConversion<TClientObj>
    {
        bool ToClient(string lang, byte requestState, out TClientObj[] objs, bool isFully);
        void FromClient(string lang, TClientObj[] objs, byte objState, bool isFully);
    }

    internal interface IMultiLanguageObjectCollectionConversion<TClientObj>
    {
        bool ToClient(string lang, out TClientObj[] objs, bool isFully);
        void FromClient(string lang, TClientObj[] objs, bool isFully);
    }
}
