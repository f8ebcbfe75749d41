namespace Device
{
    /// <summary>
    /// Carries one item into a task as its state object; the task reads it back as obj.
    /// </summary>
    public class DataObj<T>
    {
        public T obj;

        public DataObj(T obj)
        {
            this.obj = obj;
        }
    }
}
