/*
 * Animates a rotating checkpoint marker that grows in from zero scale and, once reached or missed,
 * sinks and is removed. CheckIn is triggered from the car, shows and detaches its first child as a
 * two-second effect, and reports id, time bonus and finish to GameLoop.
 */
using UnityEngine;

public class Checkpoint : MonoBehaviour
{
	public int id;
	public bool timeBonus;
	public bool finish;
	
	private Vector3 toPos;
	private bool destroying = false;
	void Start(){
		transform.localScale = Vector3.zero;
		scale = 0;
		if(timeBonus)
		transform.GetChild(1).gameObject.SetActive(true);
		
		if(finish)
		{
			// Finish markers grow to 1.5 times normal size.
			toScale = 1.5f;
			transform.GetChild(2).gameObject.SetActive(true);
		}
	}
	private float scale;
	private float toScale = 1;
	void Update(){
		transform.localRotation = Quaternion.Euler(0,Time.time*200,0);
		
		if(Mathf.Abs(scale-toScale)>0.001f){
			scale = Mathf.Lerp(scale, toScale, Time.deltaTime*3);
			transform.localScale = Vector3.one*scale;
			
		}
		if(destroying){
			transform.position = Vector3.Lerp(transform.position, toPos, Time.deltaTime*8);
			
		}
	}
	void CheckIn(){
		toPos = transform.position + Vector3.down*4;
		Destroy(gameObject, 0.1f);
		collider.enabled = false;
		transform.GetChild(0).gameObject.SetActive(true);
		Destroy(transform.GetChild(0).gameObject, 2);
		// Detaching lets the effect outlive this object, which is destroyed after 0.1 seconds.
		transform.GetChild(0).parent = null;
		
		destroying = true;
		
		GameLoop.me.CheckIn(id, timeBonus, finish);
		if(GameLoop.soundMode)
		audio.Play();
	}
	void Missed(){
		toPos = transform.position + Vector3.down*4;
		Destroy(gameObject, 0.1f);
		renderer.material.color = Color.red;
		collider.enabled = false;
		
		destroying = true;
	}
}
