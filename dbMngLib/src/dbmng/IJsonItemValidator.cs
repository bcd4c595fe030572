namespace dbmng
{
    /// <summary>
    /// Checks and fills the JSON of a database entry before it is stored.
    /// </summary>
    public interface IJsonItemValidator
    {
        bool ValidateData(string jsonData, out string errorMessage); //Validate that the data is valid for a database entry 
        string GetValidExample();  //Return an example of a valid entry
        string GetDataWithAllFields(string jsonData);   //Update jsonData with fields that may not exist, and the remove unknown fields
    }
}
