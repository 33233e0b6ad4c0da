/// <summary>
/// Lazy singleton counter: GetSoleNumber returns the current value and then increments it (0, 1,
/// 2…). Start resets it to zero, and Shutdown drops the instance.
/// </summary>
public class NumberToos
{
    private int number;
    private static NumberToos instance = null;
    public static NumberToos GetInstance()
    {
        if (instance == null)
        {
            instance = new NumberToos();
        }

        return instance;
    }

    public int GetSoleNumber()
    {
        return number++;
    }

    public void Start()
    {
        number = 0;
    }

    public void Shutdown()
    {
        instance = null;
        number = 0;
    }
}
