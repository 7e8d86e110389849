using System;

namespace LanneliaCommunication.Reflection
{
    /// <summary>
    /// 标记一个方法可以作为接口公开，包含接口的名称及描述<br />
    /// Marks a method that may be published as an api, with the api's name and description
    /// </summary>
    [AttributeUsage( AttributeTargets.Method | AttributeTargets.Property, AllowMultiple = false, Inherited = true )]
    public class LanneliaMqttApiAttribute : Attribute
    {
        /// <summary>
        /// 指定接口名称及描述<br />
        /// Specify the api's name and description
        /// </summary>
        public LanneliaMqttApiAttribute( string apiTopic, string description )
        {
            ApiTopic    = apiTopic;
            Description = description;
        }

        /// <summary>
        /// 接口的名称<br />
        /// Name of the api
        /// </summary>
        public string ApiTopic { get; set; }

        /// <summary>
        /// 接口的描述<br />
        /// Description of the api
        /// </summary>
        public string Description { get; set; }
    }
}
