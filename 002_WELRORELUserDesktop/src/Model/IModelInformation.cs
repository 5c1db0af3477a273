namespace WELROREL.User.Desktop.Model;

/// <summary>
/// The model's symbols as the expression parser looks them up. The lookups return null when no
/// symbol has the name.
/// </summary>
public interface IModelInformation<TParameter, TConvenienceFunction>
    where TParameter : class where TConvenienceFunction : class
{
    TParameter? GetParameter(string name);

    TConvenienceFunction? GetConvenienceFunction(string name);

    string GetName(TParameter parameter);

    string GetName(TConvenienceFunction convenienceFunction);
}
