namespace Core
{
    /// <summary>
    /// One choice of a drop-down list: the text shown (Name) and the value it stands for.
    /// </summary>
    public class DropDownOption
    {
        public string Name { get; set; }

        public string Value { get; set; }

        /// <summary>
        /// A combo box shows an item by its ToString.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
