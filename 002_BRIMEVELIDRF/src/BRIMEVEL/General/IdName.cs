namespace BRIMEVEL.General
{
    /// <summary>
    /// An id with its display name.
    /// </summary>
    [System.Serializable]
    public class IdName
    {
        public IdName(int Id, string Name)
        {
            this.Id = Id;
            this.Name = Name;
        }

        public int Id { get; set; }

        public string Name { get; set; }
    }
}
