namespace DordaRia.Life
{
    // What state he is in.
    public enum PetMode { Active, Calm, Focus, Sleep, Hidden }
}
