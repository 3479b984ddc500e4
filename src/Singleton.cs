/*
 * Lazily provides one component of type T per closed generic type. The getter reuses an existing
 * scene object or creates a GameObject for it, then marks it DontDestroyOnLoad. Once
 * OnApplicationQuit or OnDestroy runs on any instance, Instance returns null for the rest of the
 * run. Late callers during shutdown therefore get null instead of a freshly created object.
 */
using UnityEngine;

/// <summary>
/// MonoBehaviour를 상속받아 싱글톤 패턴을 쉽게 구현할 수 있는 제네릭 클래스입니다. <br/>
/// 사용법: 'public class MySingleton: Singleton<MySingleton>' 
/// </summary>
public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
{
    private static T instance;
    private static object _lock = new object();
    private static bool applicationIsQuitting = false;

    public static T Instance
    {
        get
        {
            if (applicationIsQuitting)
            {
                Debug.LogWarning($"[Singleton] 이미 종료된 애플리케이션에서 인스턴스를 요청함: {typeof(T)}");
                return null;
            }

            lock (_lock)
            {
                if (instance == null)
                {
                    instance = (T)FindFirstObjectByType(typeof(T));

                    if (instance == null)
                    {
                        GameObject singleton = new GameObject();
                        instance = singleton.AddComponent<T>();
                        singleton.name = typeof(T).ToString() + " (Singleton)";
                    }
                    DontDestroyOnLoad(instance.gameObject);
                }

                return instance;
            }
        }
    }

    protected virtual void OnApplicationQuit()
    {
        applicationIsQuitting = true;
    }

    protected virtual void OnDestroy()
    {
        applicationIsQuitting = true;
    }
}
