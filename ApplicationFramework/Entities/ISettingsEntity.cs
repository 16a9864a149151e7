namespace ApplicationFramework.Entities
{
// ReSharper disable InconsistentNaming
    public interface ISettingsEntity
// ReSharper restore InconsistentNaming
    {
        /// <summary>
        /// Use BrinoZo.ColorHelper to convert to Color (BrinoZo.ColorHelper.ColorToInt) 
        /// </summary>
        int Color { get; set; }
    }
}
