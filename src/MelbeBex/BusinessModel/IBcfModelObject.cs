namespace MelbeBex.BusinessModel
{
    /// <summary>
    /// An object of the model that a <see cref="BcfModelObjectCollection{T}"/> keys by its name.
    /// </summary>
    public interface IBcfModelObject
    {
        /// <summary>
        /// The name, unique within the collection that holds the object.
        /// </summary>
        string Name { get; }
    }
}
