/*
 * Stores typed objects and strings in ASP.NET session state, with objects kept as JSON text. The
 * HttpSessionStateBase overloads use JavaScriptSerializer, and the HttpSessionState overloads use
 * Json.NET.
 */
using Newtonsoft.Json;
using System.Web;
using System.Web.Security;
using System.Web.SessionState;

public static class SessionExtensions
{
    public static void SetObjectAsJson(this HttpSessionStateBase session, string key, object value)
    {
        var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
        // The session keeps a JSON string, not the object, so each read deserializes a new
        // instance.
        session[key] = serializer.Serialize(value);
    }

    public static T GetObjectFromJson<T>(this HttpSessionStateBase session, string key)
    {
        var value = session[key] as string;
        // A missing key, or a value that is not a string, gives default(T): null for classes and
        // zero for numbers.
        if (value == null) return default(T);
        var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
        return serializer.Deserialize<T>(value);
    }

    public static string GetString(this HttpSessionStateBase session, string key)
    {
        // Returns null when the key is absent or holds a non-string value.
        return session[key] as string;
    }

    public static void SetString(this HttpSessionStateBase session, string key, string value)
    {
        session[key] = value;
    }


    public static void SetObjectAsJson(this HttpSessionState session, string key, object value)
    {
        session[key] = JsonConvert.SerializeObject(value);
    }

    public static T GetObjectFromJson<T>(this HttpSessionState session, string key)
    {
        var value = session[key] as string;
        // Behaves like the overload above: a null or non-string entry gives default(T).
        return value == null ? default(T) : JsonConvert.DeserializeObject<T>(value);
    }
}
