/*
 * Drives a bike with a fixed simulated input. On start it picks a random device speed between 20
 * and 30. Every physics step it copies that speed to the BikeControl on the same object, along
 * with a throttle derived from the speed and a cadence fixed at 60.
 */
using UnityEngine;

public class AIControl : MonoBehaviour
{

    BikeControl bike;

    float deviceSpeed;

    // Start is called before the first frame update
    void Start()
    {
        this.bike = GetComponent<BikeControl>();

        // Chosen only once, so the bike is fed the same speed for its whole life.
        deviceSpeed = Random.Range(20.0f, 30.0f);
    }

    // Update is called once per frame
    void Update()
    {
        
    }

    void FixedUpdate()
    {

        // Does nothing when no BikeControl sits on the same object.
        if(this.bike != null){
            this.bike.deviceSpeed = this.deviceSpeed;
            this.bike.mythrottle = this.convertSpeedToThrottle(this.deviceSpeed);
            this.bike.cad = 60.0f;
        }
    }

    float randSpeed(){
        
        if(deviceSpeed == 0.0f){
            deviceSpeed = 5.0f;
        }
        deviceSpeed = Mathf.Lerp(20.0f,50.0f, Random.Range(0.0f, 5.0f));
        return deviceSpeed;
    }      

    /// <summary>
    /// Each speed band gives a base step plus speed mod 5 times 0.001. For example, 22 falls in the
    /// 19–24 band, so the throttle is 0.04 + 2 × 0.001 = 0.042. Speeds of 50 or more, and negative
    /// speeds, return 0.1.
    /// </summary>
    float convertSpeedToThrottle(float speed){
        if(speed == 0.0f){
                return 0.0f;              
            }
        if(speed > 0.0f && speed < 5.0f){      
                return speed % 5 * 0.001f;                
            }
        if(speed >= 5.0f && speed < 9.0f){      
                return 0.01f + speed % 5 * 0.001f;                
            }
        if(speed >= 9.0f && speed < 14.0f){      
                return 0.02f + speed % 5 * 0.001f;                
            }
        if (speed >= 14.0f && speed < 19.0f){
                return 0.03f + speed % 5 * 0.001f;                
            }
        if(speed >= 19.0f && speed < 24.0f){      
                return 0.04f + speed % 5 * 0.001f;                
            }
        if(speed >= 24.0f && speed < 34.0f){      
                return 0.05f + speed % 5 * 0.001f;                
            }        
        if(speed >= 34.0f && speed < 39.0f){      
                return 0.06f + speed % 5 * 0.001f;                
            }
        if(speed >= 39.0f && speed < 44.0f){      
                return 0.07f + speed % 5 * 0.001f;                
            }
        if(speed >= 44.0f && speed < 49.0f){      
                return 0.08f + speed % 5 * 0.001f;                
            }
        if(speed >= 49.0f && speed < 50.0f){      
                return 0.09f + speed % 5 * 0.001f;                
            }
        return 0.1f;        
    }

}
