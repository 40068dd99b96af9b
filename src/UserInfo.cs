/// <summary>
/// A player's id, display name, photo URL and match order (1 or 2).
/// </summary>
public class UserInfo
{
	public string userId;
	public string displayName;
	public string photoUrl;
	public int order;
}
