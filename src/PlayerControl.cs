using UnityEngine;

public class PlayerControl : MonoBehaviour
{
	public CarScript carScript;

	bool gas, brake, left, right, braking;

	// called each frame for every control that is held
	public void ExternalControl(string item)
	{
		switch (item)
		{
		case "Gas":
			gas = true;
			break;
		case "Brake":
			brake = true;
			break;
		case "Left":
			left = true;
			break;
		case "Right":
			right = true;
			break;
		}
	}

	// what is not held this frame falls back
	void LateUpdate()
	{
		carScript.throttle = (gas && !GameLoop.gameOver) ? 1 : 0;
		if (brake || braking)
		{
			carScript.DoBrake(brake);
		}
		braking = brake;
		if (GameLoop.me.controlMode == GameLoop.ControlMode.BUTTONS)
		{
			carScript.horizontal = (right ? 1 : 0) - (left ? 1 : 0);
		}
		gas = brake = left = right = false;
	}
}
