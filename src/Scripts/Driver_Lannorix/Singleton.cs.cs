/// <summary>
/// 简单的单例
/// </summary>
/// <typeparam name="T"></typeparam>
public class Singleton<T> where T : class, new()
{
    private static T _instance = null;
    private static object _lock = new object();

    public static T Instance
    {
        get
        {
            // Double-checked lock: the inner test stops two threads that both saw null from each
            // creating an instance. The first Instance access runs T's constructor.
            if (_instance == null)
            {
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        _instance = new T();
                    }
                }
            }
            return _instance;
        }
    }

}
