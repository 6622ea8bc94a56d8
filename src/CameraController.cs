using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Zooms and pans the main camera while keeping its centre inside the diamond spanned by the corner
/// tiles.
/// </summary>
public class CameraController : MonoBehaviour {
	//the speed with which you can pan the camera with the keyboard
	public float panningSpeed = 1.0f;
	//how close the mouse has to be to the edge of the screen to pan
	private float screenEdgeTreshold = 10.0f;
	//cursor textures for different situations
	public Texture2D cursorPanRight;
	public Texture2D cursorPanLeft;
	public Texture2D cursorPanUp;
	public Texture2D cursorPanDown;
	public Texture2D cursorPanUpRight;
	public Texture2D cursorPanUpLeft;
	public Texture2D cursorPanDownRight;
	public Texture2D cursorPanDownLeft;

	private bool isPanning = false;

	public Vector2 left;
	public Vector2 up;
	public Vector2 down;
	public Vector2 right;
	public Vector2 center;

	private Vector2 up_to_left;
	private Vector2 up_to_right;
	private Vector2 left_to_down;
	private Vector2 right_to_down;

	float a;
	float b;

	Vector3 currPos;
	Vector3 lastPos = Vector3.zero;

	public bool isMouseOverUI = false;

	void OnEnable(){
		Tile t1 = World.me.GetTile(0, 0);
		Tile t2 = World.me.GetTile(World.me.width-1, 0);
		Tile t3 = World.me.GetTile(0,World.me.height-1);
		Tile t4 = World.me.GetTile(World.me.width-1, World.me.height-1);

		left = new Vector2(t1.PosX,t1.PosY);
		up = new Vector2(t2.PosX,t2.PosY);
		// down takes the top vertex's x and right takes the left vertex's y, so both diagonals
		// cross at center.
		down = new Vector2(t2.PosX,t3.PosY);
		right = new Vector2(t4.PosX,t1.PosY);

		// These unit vectors run along the edges and are used to slide along one when a straight
		// step would leave the diamond.
		up_to_left = (Vector2)Vector3.Normalize(up-right);
		up_to_right = (Vector2)Vector3.Normalize(up-left);
		left_to_down = (Vector2)Vector3.Normalize(down-right);
		right_to_down = (Vector2)Vector3.Normalize(down-left);

		center = new Vector2(up.x, left.y);
		// A point is inside when |dx|/b + |dy|/a < 1. With b 10 and a 5, an offset of (4, 3) gives
		// exactly 1 and counts as outside.
		a = up.y - center.y;
		b = center.x - left.x;

		// The camera starts at the saved position, else the local faction's start outside edit
		// mode, else the middle tile.
		if(World.save != null) {
			Camera.main.transform.position = new Vector3(World.save.cameraX,World.save.cameraY,
				Camera.main.transform.position.z);
		}
		else if(!World.isEditMode && World.data != null) {
			Camera.main.transform.position = new Vector3(World.data.metaData.factions[Faction.localFactionId].x,
				World.data.metaData.factions[Faction.localFactionId].y,
				Camera.main.transform.position.z);
		}else{
			Tile t = World.me.GetTile(World.me.width / 2, World.me.height / 2);
			Camera.main.transform.position = new Vector3(t.PosX, t.PosY,
				Camera.main.transform.position.z);
		}
	}

	void Start() {
		// Start runs after OnEnable, so the saved camera position has already been read.
		World.save = null;
		if(World.isEditMode)
			World.me.fogManager.Refresh();
	}

	void Update() {
		if(World.me.paused) { return; }
		currPos = Camera.main.ScreenToWorldPoint(Input.mousePosition);
		currPos.z = 0;
		isMouseOverUI = EventSystem.current.IsPointerOverGameObject();
		UpdateZoom();
		UpdatePanning();
		UpdateCamera();
		lastPos = currPos;
		lastPos.z = 0;
	}

	void UpdateZoom() {
		if(isMouseOverUI)
			return;
		// Zoom is relative: size 10 with a wheel value of 0.1 becomes 9.
		float zoom = Camera.main.orthographicSize * Input.GetAxis("Mouse ScrollWheel");
		Camera.main.orthographicSize -= zoom;
		Camera.main.orthographicSize = Mathf.Clamp(Camera.main.orthographicSize, 4f, World.isEditMode ? 60f : 12f );
	}

	void UpdatePanning() {
		//start panning if holding the middle mouse button and the mouse isn't over UI
		if(!isMouseOverUI && Input.GetMouseButtonDown(2))
			isPanning = true;
		else if(Input.GetMouseButtonUp(2))
			isPanning = false;
		//pan with mouse movement
		if(isPanning) {
			// The drag delta still passes through TranslateCamera, so it is scaled by panningSpeed
			// and deltaTime.
			Vector2 v = (Vector2)(lastPos - currPos);
			Vector2 to = TranslateCamera(v);
			if(World.me.VectorToTile(to) != null )
				SetCameraPos(to);
		}
	}

	void UpdateCamera() {
		//no edge panning while the left or middle mouse button is held
		if(Input.GetMouseButton(0) || Input.GetMouseButton(2))
			return;
		//panning by holding the mouse to the edge of the screen
		float mouseX = Input.mousePosition.x;
		// Edge and key checks are independent, so several MoveCam steps can add up in one frame.
		float mouseY = Input.mousePosition.y;
		if(mouseY < screenEdgeTreshold) {
			if(mouseX > Screen.width - screenEdgeTreshold) {
				//diagonally down-right
				MoveCam(1, -1);
			}
			else if(mouseX < screenEdgeTreshold) {
				//diagonally down-left
				MoveCam(-1, -1);
			}
			else{
				//down
				MoveCam(0, -1);
			}
		}
		else if(mouseY > Screen.height - screenEdgeTreshold) {
			if(mouseX > Screen.width - screenEdgeTreshold) {
				//diagonally up-right
				MoveCam(1, 1);
			}
			else if(mouseX < screenEdgeTreshold) {
				//diagonally up-left
				MoveCam(-1, 1);
			}
			else{
				//up
				MoveCam(0, 1);
			}
		}
		else{
			if(mouseX > Screen.width - screenEdgeTreshold) {
				//move right
				MoveCam(1, 0);
			}
			else if(mouseX < screenEdgeTreshold) {
				//move left
				MoveCam(-1, 0);
			}
		}
		//panning with WASD or arrow keys, only if not typing in an InputField
		if(!UIController.inputFieldInFocus) {
			if(Input.GetKey(KeyCode.UpArrow) || Input.GetKey(KeyCode.W)) {
				MoveCam(0, 1);
			}
			if(Input.GetKey(KeyCode.RightArrow) || Input.GetKey(KeyCode.D)) {
				MoveCam(1, 0);
			}
			if(Input.GetKey(KeyCode.DownArrow) || Input.GetKey(KeyCode.S)) {
				MoveCam(0, -1);
			}
			if(Input.GetKey(KeyCode.LeftArrow) || Input.GetKey(KeyCode.A)) {
				MoveCam(-1, 0);
			}
		}
	}

	/// <summary>
	/// Move the camera a step in specified direction.</summary>
	/// <param name="x">Move in the x direction.</param>
	/// <param name="y">Move in the y direction.</param>
	void MoveCam(int x, int y) {
		float x1 = Camera.main.transform.position.x;
		float y1 = Camera.main.transform.position.y;
		if(x == 1 && x1 >= right.x || x == -1 && x1 <= left.x || y == 1 && y1 >= up.y || y == -1 && y1 <= down.y) {
			return;
		}
		byte pos;
		// Quadrants around center are 0 upper right, 1 lower right, 2 lower left and 3 upper left.
		if(x1 >= center.x) {
			if(y1 >= center.y) {
				//x1,y1 are in the first quadrant
				pos = 0;
			}
			else{
				//x1,y1 are in the second quadrant
				pos = 1;
			}
		}
		else {
			if( y1 < center.y) {
				//x1,y1 are in the third quadrant
				pos = 2;
			}
			else{
				//x1,y1 are in the fourth quadrant
				pos = 3;
			}
		}
		var v = TranslateCamera(new Vector2(x, y));
		// When the straight step leaves the diamond, the move retries along the edge of the
		// current quadrant.
		if(Mathf.Abs(v.x-center.x)/b + Mathf.Abs(v.y-center.y)/a >= 1) {
			if(pos == 0) {
				if(y == 1) {
					//up
					v = TranslateCamera(up_to_left);
				}else if(x == 1) {
					v = TranslateCamera(-up_to_left);
				}
			}
			else if(pos == 1) {
				if(y == -1) {
					//down
					v = TranslateCamera(left_to_down);
				}else if(x == 1) {
					//right
					v = TranslateCamera(-left_to_down);
				}
			}
			else if(pos == 2) {
				if(y == -1) {
					v = TranslateCamera(right_to_down);
				}else if(x == -1) {
					v = TranslateCamera(-right_to_down);
				}
			}
			else {
				if(y == 1) {
					v = TranslateCamera(up_to_right);
				}else if(x == -1) {
					v = TranslateCamera(-up_to_right);
				}
			}
		}
		// When that step is still outside, the move tries the edge of the neighbouring quadrant
		// the move heads into.
		if(Mathf.Abs(v.x-center.x)/b + Mathf.Abs(v.y-center.y)/a >= 1) {
			if(pos == 0 && y == -1) {
				//up-left
				v = TranslateCamera(left_to_down);
			}
			else if(pos == 1 && y == 1) {
				//down-left
				v = TranslateCamera(up_to_left);
			}
			else if(pos==2 && y == 1) {
				//down-right
				v = TranslateCamera(up_to_right);
			}
			else if(pos == 3 && y == -1) {
				//up-right
				v = TranslateCamera(right_to_down);
			}
			else if(pos == 0 && x == -1) {
				//right-up
				v = TranslateCamera(-up_to_right);
			}
			else if(pos == 1 && x == -1) {
				//right-down
				v = TranslateCamera(-right_to_down);
			}
			else if(pos == 2 && x == 1) {
				//left-down
				v = TranslateCamera(-left_to_down);
			}
			else if(pos == 3 && x == 1) {
				//left-up
				v = TranslateCamera(-up_to_left);
			}
		}
		// When every attempt lands outside, the camera stays put this frame.
		if(Mathf.Abs(v.x-center.x)/b + Mathf.Abs(v.y-center.y)/a < 1)
			SetCameraPos(v);
	}

	Vector2 TranslateCamera(Vector2 by) {
		// With panningSpeed 1, deltaTime 0.02 and direction (1, 0), the camera moves 0.02 units
		// right.
		Vector2 val = by * panningSpeed * Time.deltaTime;
		return new Vector2(Camera.main.transform.position.x+val.x, Camera.main.transform.position.y + val.y);
	}

	public void SetCameraPos(Vector2 to) {
		Camera.main.transform.position = new Vector3(to.x, to.y, Camera.main.transform.position.z);
	}
}
