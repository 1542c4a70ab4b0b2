/*
 * Builds flat JSON object text by concatenation: each pair quotes its value as ToString text, and
 * GenerateJsonString joins the pairs inside braces.
 */
namespace RefuelingNozzle
{
    class JsonVar
    {
        public string name;
        public string value;
        public string json = "";
        public JsonVar()
        {

        }
        public JsonVar(string name, object value)
        {
            json = "\"" + name + "\":\"" + value.ToString() + "\"";
        }
        public static string GenerateJsonString(params JsonVar[] vars)
        {
            string result = "{";
            foreach(var s in vars) {
                    result += s.json + ",";
            }
            if (vars.Length != 0)
                result = result.Remove(result.Length - 1,1);
            result += "}";
            return result;
        }
    }
}
