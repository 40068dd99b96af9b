/// <summary>
/// Pairs a looked-up player with the caller's value, as one message argument.
/// </summary>
public class InfoParameters
{
	public UserInfo userInfo;
	public object incomingParameter;
}
