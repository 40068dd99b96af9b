/*
 * Drives a four-wheeled physics car from the public throttle and horizontal inputs, scores drifts
 * and crate hits, and animates the body, doors, wheels, camera and engine audio. OnEnable runs
 * CarSetup, which resets motion and builds the friction curves that SetDefaultFrictions and
 * SetBrakeFrictions swap between. Each frame Update steers, applies torque, spins the wheel
 * meshes, sets engine pitch, eases the SmoothFollow camera and checks for skids. FixedUpdate caps
 * speed and tilts the model and doors from the current torque and yaw rate. The score lives in
 * GameLoop.me and is only added to while GameLoop.gameOver is false.
 */
using UnityEngine;

public class CarScript : MonoBehaviour
{
	public float power = 1000.0f;
	public enum ForceTypes{FRONT, REAR, ALLWHEEL};
	public ForceTypes forceType = ForceTypes.ALLWHEEL;
	public WheelCollider FrontLeftWheel;
	public WheelCollider FrontRightWheel;
	public WheelCollider RearLeftWheel;
	public WheelCollider RearRightWheel;
	public float frontFriction = 1.0f;
	public float sideFriction = 1.0f;
	public float maxSpeed = 30;
	public TextMesh driftText;
	private bool setup = true;
	public Vector3 centerOfMass = Vector3.zero;
	[HideInInspector]
	public float rpm = 1000;
	public GameObject stopLights;
	public float throttle = 0;
	public float horizontal = 0;
	private float mass = 400;
	private float steerMaxTurn = 30;
	private float steerAngle = 0;
	private float force = 0;
	private float speed = 0;
	private Transform FrontLeftWheelTransform;
	private Transform FrontRightWheelTransform;
	private Transform RearLeftWheelTransform;
	private Transform RearRightWheelTransform;
	private WheelFrictionCurve frictionForwardFront;
	private WheelFrictionCurve frictionForward;
	private WheelFrictionCurve frictionSideways;
	private WheelFrictionCurve frictionSidewaysFront;
	private WheelFrictionCurve frictionBrake;
	public bool spinning = false;
	public GameObject skidMark;
	private GameObject leftSkid;
	private GameObject rightSkid;
	public AudioSource motorSound;
	public AudioSource brakeSound;
	public AudioSource engineSound;
	private Transform skids;
	private float lastGrounded = 0;
	public enum Axis{X,Y,Z};
	[HideInInspector]
	public Axis modelForwardDirection = Axis.Z;
	public Transform model;
	public Transform leftDoor;
	public Transform rightDoor;
	public Transform steer;
	Texture2D tex;
	private Material modelMaterial;
	private Rigidbody rigid;
	Quaternion initialRotation;
	SmoothFollow smoothFollow;
	
	void Start(){
		initialRotation = model.localRotation;
	}
	/// <summary>
	/// Runs on every enable, so re-enabling the car zeroes its motion, rpm and inputs through
	/// CarSetup.
	/// </summary>
	void OnEnable(){
		setup = false;
		smoothFollow = Camera.main.GetComponent<SmoothFollow>();
		CarSetup();
	}
	void Ignition(){
		
		if(GameLoop.soundMode)
		{
			engineSound.Play();
			motorSound.PlayDelayed(0);
		}
	}
	float driftStart;
	/// <summary>
	/// Rebuilds every friction curve from frontFriction and sideFriction, so changes to those
	/// fields take effect only on the next enable.
	/// </summary>
	void CarSetup(){
	throttle = 0;
	horizontal = 0;
	rigidbody.velocity = Vector3.zero;
	rigidbody.angularVelocity = Vector3.zero;
	rpm = 0;
	force = 0;
	steerAngle = 0;
	speed = 0;
	
	float extremumValueFront = 1000;
	float asymptoteValueFront = 1000;
	float extremumValue = 1000; 
	float asymptoteValue = 1000; 
	float extremumSlipFront = 1; 
	float asymptoteSlipFront = 2; 
		float extremumSlip = 1; 
	float asymptoteSlip = 2; 
	
	//change friction of wheels
	
	//default
	frictionForwardFront = new WheelFrictionCurve();
	frictionForwardFront.extremumSlip = extremumSlipFront;
	frictionForwardFront.extremumValue = extremumValueFront;
	frictionForwardFront.asymptoteSlip = asymptoteSlipFront;
	frictionForwardFront.asymptoteValue = asymptoteValueFront;
	frictionForwardFront.stiffness = frontFriction;
	
	// Sideways grip peaks at 1000 at slip 1 and falls to 100 beyond slip 2, which lets the car
	// slide once it breaks loose.
	frictionSidewaysFront = new WheelFrictionCurve();
	frictionSidewaysFront.extremumSlip = extremumSlip;
	frictionSidewaysFront.extremumValue = extremumValue;
	frictionSidewaysFront.asymptoteSlip = asymptoteSlip;
	frictionSidewaysFront.asymptoteValue = asymptoteValue/10;
	frictionSidewaysFront.stiffness = sideFriction;
	
	frictionForward = new WheelFrictionCurve();
	frictionForward.extremumSlip = extremumSlip;
	frictionForward.extremumValue = extremumValue;
	frictionForward.asymptoteSlip = asymptoteSlip;
	frictionForward.asymptoteValue = asymptoteValue;
	frictionForward.stiffness = frontFriction;
	
	frictionSideways = new WheelFrictionCurve();
	frictionSideways.extremumSlip = extremumSlip;
	frictionSideways.extremumValue = extremumValue;
	frictionSideways.asymptoteSlip = asymptoteSlip;
	frictionSideways.asymptoteValue = asymptoteValue/10;
	frictionSideways.stiffness = sideFriction;
	
	//braking
	frictionBrake = new WheelFrictionCurve();
	frictionBrake.extremumSlip = 1;
	frictionBrake.extremumValue = 1000;
	frictionBrake.asymptoteSlip = 2;
	frictionBrake.asymptoteValue = 1000;
	frictionBrake.stiffness = frontFriction;
	
	
		SetDefaultFrictions();
	rigidbody.mass = mass;

	
	//center of mass
		rigid = rigidbody;
		rigid.centerOfMass = centerOfMass;
		
		
//position of wheels
		FrontLeftWheelTransform = FrontLeftWheel.transform.GetChild(0);
		FrontRightWheelTransform = FrontRightWheel.transform.GetChild(0);
		
		RearLeftWheelTransform = RearLeftWheel.transform.GetChild(0);
		RearRightWheelTransform = RearRightWheel.transform.GetChild(0);
		
		modelMaterial = model.renderer.material;
		
		lastGrounded = Time.time;
		// Requires a scene object named "Skids"; finished skid marks are moved under it.
		skids = GameObject.Find("Skids").transform;
   }
	
	void SetDefaultFrictions(){
		FrontLeftWheel.forwardFriction = frictionForwardFront;
		FrontRightWheel.forwardFriction = frictionForwardFront;
		
		RearLeftWheel.forwardFriction = frictionForward;
		RearRightWheel.forwardFriction = frictionForward;
		
		FrontLeftWheel.sidewaysFriction = frictionSidewaysFront;
		FrontRightWheel.sidewaysFriction = frictionSidewaysFront;
		
		RearLeftWheel.sidewaysFriction = frictionSideways;
		RearRightWheel.sidewaysFriction = frictionSideways;
	}
	/// <summary>
	/// Braking puts the same high-grip curve on both friction directions of all four wheels.
	/// </summary>
	void SetBrakeFrictions(){
		FrontLeftWheel.forwardFriction = frictionBrake;
		FrontRightWheel.forwardFriction = frictionBrake;
		
		RearLeftWheel.forwardFriction = frictionBrake;
		RearRightWheel.forwardFriction = frictionBrake;
		
		FrontLeftWheel.sidewaysFriction = frictionBrake;
		FrontRightWheel.sidewaysFriction = frictionBrake;
		
		RearLeftWheel.sidewaysFriction = frictionBrake;
		RearRightWheel.sidewaysFriction = frictionBrake;
	}
	
	void Update(){
		if(model){
		TurnSteering();
			ApplyForce();
			
			UpdateCarVisuals();
			
			EngineSound();
		}
		
		
		// The camera target grows with speed: at 20 m/s distance eases toward 3.5 + 4 = 7.5 and
		// height toward 1.4.
		smoothFollow.distance = Mathf.SmoothStep(smoothFollow.distance, 3.5f+(rigid.velocity.magnitude*0.2f), 0.1f);
		
		smoothFollow.height = Mathf.SmoothStep(smoothFollow.height, 1+(rigid.velocity.magnitude*0.02f), 0.1f);
		
		MakeSkidMarks();
	}
	public void DoBrake(bool brake){
		if(brake){
			throttle = 0;
			// Rpm drops 100 per call but not below 1000.
			rpm = Mathf.Max(1000, rpm-100);
			// Only the rear wheels get brake torque; releasing zeroes all four and restores the
			// default curves.
			RearLeftWheel.brakeTorque = 8000;
			RearRightWheel.brakeTorque = 8000;
			SetBrakeFrictions();
		}
		else{
			RearLeftWheel.brakeTorque = 0;
			RearRightWheel.brakeTorque = 0;
			FrontLeftWheel.brakeTorque = 0;
			FrontRightWheel.brakeTorque = 0;
			SetDefaultFrictions();
		}
		stopLights.SetActive(brake);
	}
	void FixedUpdate(){
		if(model){
			Vector3 vel = rigid.velocity;
			speed = vel.magnitude;
			// Rescales velocity to maxSpeed without changing its direction.
			if(speed > maxSpeed){
				rigid.velocity = vel.normalized*maxSpeed;
				speed = maxSpeed;
			}
			
			float torque = Mathf.Max(RearLeftWheel.motorTorque, FrontLeftWheel.motorTorque);
			float braking = Mathf.Max(RearLeftWheel.brakeTorque, FrontLeftWheel.brakeTorque)*Mathf.Sign(-torque);
			// Nose pitch grows with speed times torque: 10 m/s at torque 10000 gives about -1.43
			// degrees.
			float pitchAngle = -rigid.velocity.magnitude*torque/70000.0f;
			float rollAngle = -rigid.angularVelocity.y*3;
			
			// The left door swings open only while rollAngle is negative and the right only while
			// it is positive; opening eases at rate 2, closing at rate 8.
			leftDoor.localRotation = Quaternion.Slerp(leftDoor.localRotation, Quaternion.Euler(0,Mathf.Max(0, -rollAngle*20),0), Time.deltaTime*(rollAngle>0?8:2));
			rightDoor.localRotation = Quaternion.Slerp(rightDoor.localRotation, Quaternion.Euler(0,Mathf.Min(0, -rollAngle*20),0), Time.deltaTime*(rollAngle<0?8:2));
			
			steer.localRotation = Quaternion.Euler(0,steerAngle*3,0);
			
			switch(modelForwardDirection){
				case Axis.Z:
					model.localRotation = initialRotation*Quaternion.Euler(pitchAngle, 0, -rollAngle);
				break;
				
				case Axis.Y:
					model.localRotation = initialRotation*Quaternion.Euler(pitchAngle, rollAngle, 0);
				break;
			}
		}
	}
	
	void UpdateCarVisuals(){
		//visually rotate the wheels
		FrontLeftWheelTransform.Rotate(FrontLeftWheel.rpm*60*Time.deltaTime, 0, 0, Space.Self);
		FrontRightWheelTransform.Rotate(FrontRightWheel.rpm*60*Time.deltaTime, 0, 0, Space.Self);
		
		RearLeftWheelTransform.Rotate(RearLeftWheel.rpm*60*Time.deltaTime, 0, 0, Space.Self);
		RearRightWheelTransform.Rotate(RearRightWheel.rpm*60*Time.deltaTime, 0, 0, Space.Self);
		
		// Steering turns the front colliders themselves, not just their meshes.
		FrontLeftWheel.transform.localRotation = Quaternion.Euler(0, steerAngle, 0);
		FrontRightWheel.transform.localRotation = Quaternion.Euler(0, steerAngle, 0);
	}

	
	
	/// <summary>
	/// Rebuilt every frame, so spinning is true only while a rear wheel's sideways slip exceeds 10
	/// and the car is at or below height 0.04.
	/// </summary>
	void MakeSkidMarks(){
		spinning = false;
		WheelHit hit;
		
		RearLeftWheel.GetGroundHit(out hit);
		if(Mathf.Abs(hit.sidewaysSlip) > 10){
			spinning = true;
		}
		RearRightWheel.GetGroundHit(out hit);
		if(Mathf.Abs(hit.sidewaysSlip) > 10){
			spinning = true;
		}
		
		if(transform.position.y > 0.04f)
		{
			spinning = false;
		}
		
		
		if(spinning){
			// A missing leftSkid marks the start of a drift; both marks are created together and
			// parented to the wheels so they trail along.
			if(!leftSkid){
				driftText.gameObject.SetActive(true);
				driftStart = Time.time;
				leftSkid = Instantiate(skidMark) as GameObject;
				leftSkid.transform.parent = RearLeftWheelTransform.parent;
				// Places the mark at 90% of the wheel radius below the wheel's parent, near the
				// ground contact.
				leftSkid.transform.localPosition = RearLeftWheel.radius*0.9f*Vector3.down;
				leftSkid.transform.localRotation = Quaternion.identity;
				
				rightSkid = Instantiate(skidMark) as GameObject;
				rightSkid.transform.parent = RearRightWheelTransform.parent;
				rightSkid.transform.localPosition = RearRightWheel.radius*0.9f*Vector3.down;
				rightSkid.transform.localRotation = Quaternion.identity;
			}
			if(!GameLoop.gameOver){
				// Drifting earns 5 points per second, matching the "Drift +" counter of elapsed
				// seconds times 5.
				GameLoop.me.score += Time.deltaTime*5;
			}
			driftText.text = "Drift +"+(int)((Time.time-driftStart)*5);
		}
		else{
			if(leftSkid){
				driftText.gameObject.SetActive(false);
				// Moving the marks under the Skids container leaves them behind in the world for 4
				// seconds before they are destroyed.
				leftSkid.transform.parent = skids;
				Destroy(leftSkid, 4);
				leftSkid = null;
				
				rightSkid.transform.parent = skids;
				Destroy(rightSkid, 4);
				rightSkid = null;
			}
		}
	}
	
	void ApplyForce(){
		
		// With full throttle and no steering rpm climbs 25 per frame; with no throttle it falls
		// 25, always kept between 1000 and 9000.
		rpm = Mathf.Clamp(rpm+(throttle-Mathf.Abs(horizontal)*0.2f-0.5f)*50, 1000, 9000);
		if(throttle < 0)
			rpm = rpm%1999;
		if(rpm == 9000)
		{
			// At the limit rpm wobbles by up to 200 around 9000 so the sound does not hold one
			// pitch.
			rpm = 9000 + Mathf.Sin(Time.time*2)*200;
		}
		// Torque follows throttle gradually: each frame force moves 5 × deltaTime of the way,
		// about 8% at 60 fps.
		force = Mathf.Lerp(force, throttle, 0.05f*Time.deltaTime*100);
		// FRONT sets only the front wheels' torque; the rear block below runs for ALLWHEEL and
		// REAR.
		if(forceType == ForceTypes.ALLWHEEL || forceType == ForceTypes.FRONT || forceType == ForceTypes.REAR){
						if(forceType == ForceTypes.REAR)
						{
							FrontLeftWheel.motorTorque = power*force*5*(1+horizontal*0);
							FrontRightWheel.motorTorque = power*force*5*(1-horizontal*0);
						}
						else{
							FrontLeftWheel.motorTorque = power*force*10*(1+horizontal*0);
							FrontRightWheel.motorTorque = power*force*10*(1-horizontal*0);
						}
		}
		if(forceType == ForceTypes.ALLWHEEL || forceType == ForceTypes.REAR){
						RearLeftWheel.motorTorque = power*force*10*(1+horizontal*0);
						RearRightWheel.motorTorque = power*force*10*(1-horizontal*0);
		}
		
	}
	
	void TurnSteering(){
		// Turn lock shrinks with speed: the 30 degree maximum holds up to 30 m/s, halves at 60 m/s
		// and bottoms out at 30% from 100 m/s.
		steerAngle = Mathf.LerpAngle(steerAngle, steerMaxTurn*Mathf.Clamp(30/Mathf.Max(1, rigid.velocity.magnitude),0.3f,1)*horizontal, 0.1f*Time.deltaTime*100);
	}
	
	void EngineSound(){
		// Uses the AudioSource on this object as the engine sound; nothing happens without one.
		if(audio){
		if(GameLoop.soundMode){
			// Under slow motion the engine drops to near-silent pitch and the skid sound pauses.
			if(Time.timeScale < 0.3f)
			{
				brakeSound.Pause();
				audio.pitch = 0.01f;
			}
			else{
			// Capping rpm at 500 per m/s keeps it low when the car is slow; ApplyForce resumes
			// from this capped value on the next frame.
			rpm = Mathf.Min(rpm, speed*500);
			// Pitch rises with speed and with rpm modulo 3300, so it falls back each time rpm
			// passes a multiple of 3300: rpm 4000 at half of maxSpeed gives 0.5 + 700/1200 × 0.5 ≈
			// 0.79.
			float pitch = 0.5f+(rpm%3300/1200)*speed/maxSpeed;
			
			audio.pitch = pitch;
			
			if(spinning){
				if(!brakeSound.isPlaying)
					brakeSound.Play();
			}
			else{
				if(brakeSound.isPlaying)
					brakeSound.Pause();
			}
			}
		}
		else{
			audio.Pause();
			brakeSound.Pause();
		}
		
		}
	}
	
	void OnTriggerEnter(Collider col){
		if(col.CompareTag("Checkpoint")){
			// Makes the checkpoint run its own CheckIn, which reports to GameLoop.
			col.SendMessage("CheckIn");
		}
	}
	void OnCollisionEnter(Collision col){
		if(col.collider.CompareTag("Crate"))
		{
			// Adds a Crack component to the crate and, unless the game is over, 20 points.
			col.collider.gameObject.AddComponent<Crack>();
			if(!GameLoop.gameOver){
				GameLoop.me.score += 20;
			}
		}
	}
}
