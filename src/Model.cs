/*
 * Stores a value of T and pushes it to UpdateAction listeners on Set, or again on Update.
 */
using UnityEngine.Events;

public class Model<T> where T : new()
{
    public UnityAction<T> UpdateAction;
    T data = new T();
    private bool IsLock = false;

    public T Get()
    {
        return data;
    }

    public void Set(T _data)
    {
        // A nested Set made by a listener is logged and dropped.
        if (IsLock == true)
        {
            UnityEngine.Debug.LogError("UpdateError:" + typeof(T).FullName);
            IsLock = false;

            return;
        }

        IsLock = true;
        data = _data;
        UpdateAction?.Invoke(data);
        IsLock = false;
    }

    public void Update()
    {
        UpdateAction?.Invoke(data);
    }

}
