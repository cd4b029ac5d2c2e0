// Stand-in for the game (Assembly-CSharp): the singleton base of the game's managers.
using UnityEngine;

public class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
{
    private static T instance;

    public static T Instance
    {
        get
        {
            if (instance == null)
            {
                instance = Object.FindObjectOfType<T>();
            }
            return instance;
        }
        set
        {
            instance = value;
        }
    }

    public static bool TryGetInstance(out T result)
    {
        result = Instance;
        return result != null;
    }
}
